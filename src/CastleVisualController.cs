/*
 * On Start, tweens each listed object to its configured local position with DOTween. Each object
 * waits for its own delay, and all share one duration and OutSine easing.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

public class CastleVisualController : MonoBehaviour
{
    [System.Serializable]
    public class AnimatedObject
    {
        public GameObject targetObject; // What to animate
        public float delay; // Delay before animation
        /// <summary>
        /// This is the tween's end point: the object moves from wherever it sits locally to this
        /// position.
        /// </summary>
        public Vector3 startOffset = Vector3.zero; // Local position the object moves to
    }

    [Header("Optional Animated Elements")]
    public List<AnimatedObject> animatedObjects = new List<AnimatedObject>();

    public float animationDuration = 1f;

    private void Start()
    {
        AnimateObjects();
    }

    private void AnimateObjects()
    {
        // Animate additional objects
        foreach (var item in animatedObjects)
        {
            // Empty entries are skipped so the remaining objects still animate.
            if (item.targetObject == null)
                continue;

            item.targetObject.transform
                .DOLocalMove(item.startOffset, animationDuration)
                .SetEase(Ease.OutSine)
                .SetDelay(item.delay);
        }
    }
}
