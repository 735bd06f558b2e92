// Stand-in for UnityEngine.UI's layout (layout groups, LayoutRebuilder, ScrollRect): the engine is not served here.
// A layout group places its active children's RectTransforms in a row, a column or a grid, each frame (late) and when
// a rebuild is forced, as Unity's layout pass does; a ScrollRect moves its content to the normalized position set.
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : MonoBehaviour
    {
        protected RectTransform rectTransform => (RectTransform)transform;

        void LateUpdate() => Arrange();

        /// <summary>Places the active children, starting from the group's top-left corner.</summary>
        internal void Arrange()
        {
            var own = rectTransform;
            var origin = new Vector2(-own.sizeDelta.x * own.pivot.x, own.sizeDelta.y * (1f - own.pivot.y));
            int i = 0;
            var at = Vector2.zero;
            foreach (Transform child in own)
            {
                if (!(child is RectTransform rt) || !child.gameObject.activeSelf) continue;
                var size = CellSize(rt);
                var slot = Slot(i++, size, ref at);
                rt.anchoredPosition = origin + new Vector2(slot.x + size.x * rt.pivot.x, -slot.y - size.y * (1f - rt.pivot.y));
            }
        }

        protected virtual Vector2 CellSize(RectTransform child) => child.sizeDelta;

        /// <summary>Top-left offset of the index-th child; <paramref name="at"/> is the running offset.</summary>
        protected abstract Vector2 Slot(int index, Vector2 size, ref Vector2 at);
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected override Vector2 Slot(int index, Vector2 size, ref Vector2 at)
        {
            var slot = at;
            at.x += size.x + spacing;
            return slot;
        }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected override Vector2 Slot(int index, Vector2 size, ref Vector2 at)
        {
            var slot = at;
            at.y += size.y + spacing;
            return slot;
        }
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public Vector2 cellSize { get; set; } = new Vector2(100, 100);
        public Vector2 spacing { get; set; }

        protected override Vector2 CellSize(RectTransform child) => cellSize;

        protected override Vector2 Slot(int index, Vector2 size, ref Vector2 at)
        {
            float step = cellSize.x + spacing.x;
            int columns = Mathf.Max(1, step > 0 ? (int)((rectTransform.sizeDelta.x + spacing.x) / step) : 1);
            return new Vector2(index % columns * step, index / columns * (cellSize.y + spacing.y));
        }
    }

    public static class LayoutRebuilder
    {
        /// <summary>Runs the layout of this rect and everything under it at once, innermost groups first.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            var groups = layoutRoot.GetComponentsInChildren<LayoutGroup>();
            for (int i = groups.Length - 1; i >= 0; i--) groups[i].Arrange();
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : MonoBehaviour
    {
        float m_Vertical = 1f;
        public RectTransform content { get; set; }

        /// <summary>1 shows the top of the content, 0 its bottom; the content is moved to match.</summary>
        public float verticalNormalizedPosition
        {
            get => m_Vertical;
            set
            {
                m_Vertical = Mathf.Clamp01(value);
                if (content == null) return;
                float hidden = Mathf.Max(0f, content.sizeDelta.y - ((RectTransform)transform).sizeDelta.y);
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1f - m_Vertical) * hidden);
            }
        }
    }
}
