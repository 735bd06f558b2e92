// Stand-in for DOTween's Transform shortcuts and DOKill (DG.Tweening): each makes a tweener on the transform's
// value, targeted at the transform so that DOKill/DOTween.Kill find it.
using UnityEngine;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        static Vector3 Lerp(Vector3 a, Vector3 b, float f) => a + (b - a) * f;

        static Tweener Vector(Transform t, DOGetter<Vector3> get, DOSetter<Vector3> set, Vector3 end, float duration) =>
            DOTween.Run(new ValueTweener<Vector3>(get, set, end, duration, Lerp), t);

        static Tweener Axis(Transform t, DOGetter<float> get, DOSetter<float> set, float end, float duration) =>
            DOTween.Run(new ValueTweener<float>(get, set, end, duration, (a, b, f) => a + (b - a) * f), t);

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration) =>
            Vector(target, () => target.localScale, v => target.localScale = v, endValue, duration);

        public static Tweener DOScale(this Transform target, float endValue, float duration) =>
            target.DOScale(new Vector3(endValue, endValue, endValue), duration);

        /// <summary>
        /// The move shortcuts here take no snapping argument, while DOTween's DOMove, DOLocalMove,
        /// DOLocalMoveX and DOLocalMoveY accept an optional snapping flag that rounds the tweened
        /// values to whole numbers.
        /// </summary>
        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration) =>
            Vector(target, () => target.position, v => target.position = v, endValue, duration);

        public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration) =>
            Vector(target, () => target.localPosition, v => target.localPosition = v, endValue, duration);

        public static Tweener DOLocalMoveX(this Transform target, float endValue, float duration) =>
            Axis(target, () => target.localPosition.x, x => { var p = target.localPosition; p.x = x; target.localPosition = p; }, endValue, duration);

        public static Tweener DOLocalMoveY(this Transform target, float endValue, float duration) =>
            Axis(target, () => target.localPosition.y, y => { var p = target.localPosition; p.y = y; target.localPosition = p; }, endValue, duration);

        /// <summary>Turns to the euler angles by the shortest way (RotateMode.Fast).</summary>
        public static Tweener DOLocalRotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast) =>
            DOTween.Run(new ValueTweener<Quaternion>(() => target.localRotation, q => target.localRotation = q, Quaternion.Euler(endValue), duration,
                (a, b, f) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w < 0 ? Quaternion.Lerp(a, new Quaternion(-b.x, -b.y, -b.z, -b.w), f) : Quaternion.Lerp(a, b, f)), target);

        /// <summary>Kills the tweens on this component (Transform, Image, CanvasGroup ...); returns how many.</summary>
        public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);
    }
}
