/*
 * Plays the assigned click clip as a one-shot through SoundManager, and does nothing when no clip
 * is set.
 */
using UnityEngine;
using UnityEngine.UI;

public class SoundFX : MonoBehaviour
{
    public AudioClip clickSound;
    public void PlayClickSound()
    {
        if(clickSound == null)
            return;
        SoundManager.Instance.SetFXSound(clickSound);
    }
}
