using UnityEngine;

/// <summary>
/// Plays the explosion on a castle hit by a damage card ("vfxExplosionPlayer", "vfxExplosionOpponent").
/// </summary>
public class ExplosionEffectManager : MonoBehaviour
{
    public void PlayCardDamageEffect()
    {
        // Play all the particle systems on this object and its children
        foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
        {
            ps.Play();
        }
    }
}
