using UnityEngine;

/// <summary>
/// Plays the heal effect on a castle healed by a card ("vfxHealPlayer", "vfxHealOpponent").
/// </summary>
public class HealEffectManager : MonoBehaviour
{
    public void PlayCardHealEffect()
    {
        // Play all the particle systems on this object and its children
        foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
        {
            ps.Play();
        }
    }
}
