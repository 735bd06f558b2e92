/*
 * Pops a set of UI blocks in one after another each time the object is enabled, and hides them
 * instantly when it is disabled. Awake records each block's scale and shrinks the block to zero.
 * OnEnable then tweens every block back to its recorded scale with DOTween, staggered by index.
 */
using DG.Tweening;
using UnityEngine;

public class SpawnAnimationCards : MonoBehaviour
{
    [SerializeField] private GameObject[] animationBlocks;
    [SerializeField] private float animationDuration = 0.5f;
    [SerializeField] private float delayBetweenAnimation = 0.1f;
    [SerializeField] private float startDelay;
    
    private readonly Vector3 _hiddenScale = Vector3.zero;
    private Vector3[] _originalScales;
    
    
    private void Awake()
    {
        // Initialize original scales and hide game objects
        _originalScales = new Vector3[animationBlocks.Length];  
        for (int i = 0; i < animationBlocks.Length; i++)
        {
            _originalScales[i] = animationBlocks[i].transform.localScale;
            animationBlocks[i].transform.localScale = _hiddenScale;
        }
    }

    private void OnEnable()
    {
        ShowAnimationBlocks();
    }

    private void OnDisable()
    {
        HideAnimationBlocks();
    }

    private void ShowAnimationBlocks()
    {
        for (int i = 0; i < animationBlocks.Length; i++)
        {
            // The delay grows with the index: with startDelay 0 and a spacing of 0.1, block 2
            // starts at 0.2 s. OutBack briefly overshoots the target scale before settling.
            animationBlocks[i].transform.DOScale(_originalScales[i], animationDuration)
                .SetEase(Ease.OutBack)
                .SetDelay(startDelay + i * delayBetweenAnimation);
        }
    }

    private void HideAnimationBlocks()
    {
        // Reverse order hides
        for (int i = animationBlocks.Length - 1; i >= 0; i--)
        {
            if (animationBlocks[i] == null) continue;
            // Killing the tween without completing it stops a pending pop-in from finishing after
            // the block is hidden. Setting the scale to zero then makes the next enable start from
            // hidden.
            animationBlocks[i].transform.DOKill(complete: false);
            animationBlocks[i].transform.localScale = _hiddenScale;
        }
    }
}
