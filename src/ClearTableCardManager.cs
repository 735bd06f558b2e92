using UnityEngine;

public class ClearTableCardManager : MonoBehaviour
{
    private ParticleSystem[] particleSystems; // Stores the particle systems within this object

    private void OnEnable()
    {
        // Find all Particle Systems that are on children on this GameObject
        particleSystems = GetComponentsInChildren<ParticleSystem>();
    }

    public void PlayClearCardEffect()
    {
        // Play all the particle systems that were found
        foreach (ParticleSystem ps in particleSystems)
        {
            ps.Play();
        }
    }
}
