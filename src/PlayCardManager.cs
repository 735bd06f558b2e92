using UnityEngine;

/// <summary>
/// Plays the effect of a card landing on the table (child "vfxPlayCard") or of a hand card at the
/// start of the local player's turn (child "vfxPlayTurnEffect").
/// </summary>
public class PlayCardManager : MonoBehaviour
{
    public void PlayCardEffect()
    {
        // Play all the particle systems on this object and its children
        foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
        {
            ps.Play();
        }
    }
}
