using UnityEngine;

/// <summary>
/// Plays the explosion of a hand card destroyed in the tutorial ("vfxExplosionCard").
/// </summary>
public class ExplosionCardManager : MonoBehaviour
{
    public void PlayCardDestroyEffect()
    {
        // Play all the particle systems on this object and its children
        foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
        {
            ps.Play();
        }
    }
}
