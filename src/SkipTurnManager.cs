using UnityEngine;

/// <summary>
/// The turn effects of the match screen ("VFXActionEffect", "VFXActionAfterCard"): played when the
/// local player's turn starts, stopped and cleared when it passes to the opponent.
/// </summary>
public class SkipTurnManager : MonoBehaviour
{
    public void PlayTurnEffect()
    {
        foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
        {
            ps.Play();
        }
    }

    public void StopTurnEffect()
    {
        foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
        {
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ps.Clear();
        }
    }
}
