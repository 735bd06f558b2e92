/*
 * Each time the object is enabled, the social media icons collapse to hiddenScale and then pop
 * back one after another to their recorded scales with DOTween.
 */
using DG.Tweening;
using UnityEngine;

public class LoginManager : MonoBehaviour
{
    public float animationDuration = 0.5f;
    public Vector3 hiddenScale = Vector3.zero;
    public GameObject[] socialMediaIcons;

    private Vector3[] originalScales;

    private void OnEnable() {
        originalScales = new Vector3[socialMediaIcons.Length];
        for (var i = 0; i < socialMediaIcons.Length; i++) {
            originalScales[i] = socialMediaIcons[i].transform.localScale;
            socialMediaIcons[i].transform.localScale = hiddenScale;
        }

        ShowSocialMediaIcons();
    }

    private void ShowSocialMediaIcons() {
        // Delay i * 0.1: with three icons the tweens start at 0, 0.1 and 0.2 s.
        for (var i = 0; i < socialMediaIcons.Length; i++)
            socialMediaIcons[i].transform.DOScale(originalScales[i], animationDuration)
                .SetEase(Ease.OutBack)
                .SetDelay(i * 0.1f);
    }
}
