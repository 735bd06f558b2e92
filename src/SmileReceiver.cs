/*
 * Shows a chosen smile sprite, plays the smile sound and switches the particle renderer's material
 * to match. Out-of-range indices are clamped rather than rejected.
 */
using UnityEngine;
using UnityEngine.UI;

public class SmileReceiver : MonoBehaviour
{
    [SerializeField] private Image smileImage;
    [SerializeField] private Sprite[] smileSprites;
    [SerializeField] private ParticleSystem particles;
    [SerializeField] private Material[] smileMaterials; 

    public void SetSmile(int index)
    {
        if (smileSprites == null || smileSprites.Length == 0)
        {
            return;
        }

        // An index of 7 with three sprites becomes 2, and a negative index becomes 0.
        index = Mathf.Clamp(index, 0, smileSprites.Length - 1);
        
        PlayGameSound.Instance?.GameEffect(SoundType.Smile);
        
        if (smileImage != null)
        {
            smileImage.sprite = smileSprites[index];
        }

        if (particles != null &&  smileMaterials != null && smileMaterials.Length > 0)
        {
            // The material array is clamped on its own, so with fewer materials than sprites, the
            // higher indices share the last material.
            int materialIndex = Mathf.Clamp(index, 0, smileMaterials.Length - 1);
            var pr = particles.GetComponent<ParticleSystemRenderer>();
            if (pr != null)
            {
                pr.material = smileMaterials[materialIndex];
            }
        }
    }
}
