/*
 * Fades a tooltip's CanvasGroup in while the pointer is over this element and out when the pointer
 * leaves. Awake starts the tooltip invisible and non-blocking, and tweens it to a fixed position
 * for moveDirection at double scale. Showing one tooltip force-hides every other
 * TooltipController. On mobile, leaving delays the hide by 3 seconds, and a new enter or a
 * force-hide cancels that pending hide.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using DG.Tweening;
using System.Collections;

public class TooltipController : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField] private TooltipDirection moveDirection;
    [SerializeField] private GameObject tooltipObject;
    /// <summary>
    /// Added in Awake when missing, so this is null only when tooltipObject is unassigned.
    /// </summary>
    private CanvasGroup tooltipCanvasGroup;
    /// <summary>
    /// The running fade, which each new fade kills so that two fades never run at once.
    /// </summary>
    private Tween fadeTween;
    private Coroutine hideCoroutine;
    private const float FadeDuration = 0.2f;

    enum TooltipDirection
    {
        Up,
        Down,
        Left,
        Right,
        Bottom
        
    }
    private static bool IsMobile => Application.isMobilePlatform;
    private void Awake()
    {
        if (tooltipObject != null)
        {
            tooltipCanvasGroup = tooltipObject.GetComponent<CanvasGroup>();
            if (tooltipCanvasGroup == null)
            {
                tooltipCanvasGroup = tooltipObject.AddComponent<CanvasGroup>();
            }

            tooltipCanvasGroup.alpha = 0f;  
            tooltipCanvasGroup.interactable = false;  
            tooltipCanvasGroup.blocksRaycasts = false; 
            // DOLocalMove targets absolute local coordinates, so the tooltip ends at Y = 100 for
            // Up or X = -390 for Left whatever its scene position was; Bottom uses Y = -285.
            switch (moveDirection)
            {
                case TooltipDirection.Up:
                    tooltipObject.transform.DOLocalMoveY(100, 0.1f);
                    break;
                case TooltipDirection.Down:
                    tooltipObject.transform.DOLocalMoveY(-100, 0.1f);
                    break;
                case TooltipDirection.Left:
                    tooltipObject.transform.DOLocalMoveX(-390, 0.1f);
                    break;
                case TooltipDirection.Right:
                    tooltipObject.transform.DOLocalMoveX(390, 0.1f);
                    break;
                case TooltipDirection.Bottom:
                    tooltipObject.transform.DOLocalMoveY(-285, 0.1f);
                        break;
            }   
            tooltipObject.transform.DOScale(2, 0.1f);
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (hideCoroutine != null)
        {
            StopCoroutine(hideCoroutine);
            hideCoroutine = null;
        }
        ShowTooltip();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (IsMobile)
        {
            if (hideCoroutine != null)
                StopCoroutine(hideCoroutine);

            hideCoroutine = StartCoroutine(HideTooltipWithDelay(3f)); // Delay 3 seconds on mobile
        }
        else
        {
            HideTooltip();
        }
    }
    

    private void ShowTooltip()
    {
        // Searching the scene on each show hides every other tooltip, leaving only this one fading
        // in.
        foreach (var tooltip in FindObjectsOfType<TooltipController>())
        {
            if (tooltip != this) tooltip.ForceHide();
        }

        if (tooltipCanvasGroup == null) return;
        
        // Kill(false) stops the previous fade without completing it, so an interrupted hide skips
        // its OnComplete; the show's OnStart then turns interaction on anyway.
        fadeTween?.Kill(false);
        fadeTween = DOTween.To(() => tooltipCanvasGroup.alpha, x => tooltipCanvasGroup.alpha = x, 1f, FadeDuration)
            .SetEase(Ease.OutQuad)
            .OnStart(() => 
            {
                tooltipCanvasGroup.interactable = true;
                tooltipCanvasGroup.blocksRaycasts = true;
            });
    }
    private void HideTooltip()
    {
        if (tooltipCanvasGroup == null) return;
        
        fadeTween?.Kill(false);
        fadeTween = DOTween.To(() => tooltipCanvasGroup.alpha, x => tooltipCanvasGroup.alpha = x, 0f, FadeDuration)
            .SetEase(Ease.InQuad)
            .OnComplete(() => 
            {
                // Interaction stays enabled until the fade-out fully finishes, so a tooltip shown
                // again mid-fade never loses it.
                tooltipCanvasGroup.interactable = false;
                tooltipCanvasGroup.blocksRaycasts = false;
            });
    }
    private IEnumerator HideTooltipWithDelay(float delay)
    {
        yield return new WaitForSeconds(delay);
        HideTooltip();
    }
    /// <summary>
    /// Called by other instances. Cancelling the delayed hide first stops it from firing later,
    /// after this tooltip has been shown again.
    /// </summary>
    private void ForceHide()
    {
        if (hideCoroutine != null)
        {
            StopCoroutine(hideCoroutine);
            hideCoroutine = null;
        }
        HideTooltip();
    }
}
