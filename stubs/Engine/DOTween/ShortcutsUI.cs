// Stand-in for DOTween's UI shortcuts (DG.Tweening) on CanvasGroup and Image: tweeners on alpha, fill amount and
// colour, targeted at the component so that DOKill finds them.
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class ShortcutExtensionsUI
    {
        static float Lerp(float a, float b, float f) => a + (b - a) * f;

        public static Tweener DOFade(this CanvasGroup target, float endValue, float duration) =>
            DOTween.Run(new ValueTweener<float>(() => target.alpha, a => target.alpha = a, endValue, duration, Lerp), target);

        public static Tweener DOFillAmount(this Image target, float endValue, float duration) =>
            DOTween.Run(new ValueTweener<float>(() => target.fillAmount, f => target.fillAmount = f, Mathf.Clamp01(endValue), duration, Lerp), target);

        public static Tweener DOColor(this Image target, Color endValue, float duration) =>
            DOTween.Run(new ValueTweener<Color>(() => target.color, c => target.color = c, endValue, duration,
                (a, b, f) => new Color(Lerp(a.r, b.r, f), Lerp(a.g, b.g, f), Lerp(a.b, b.b, f), Lerp(a.a, b.a, f))), target);
    }
}
