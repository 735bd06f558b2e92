// Stand-in for UnityEngine's Canvas and CanvasGroup: the engine is not served here. Plain data holders (sorting,
// scale, render mode, camera; a group's alpha and interaction flags); nothing is drawn. ForceUpdateCanvases runs
// the UI layout at once, as Unity's does before a redraw.
using System.Linq;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }

        public static void ForceUpdateCanvases()
        {
            foreach (var group in FindObjectsOfType<UI.LayoutGroup>().Reverse()) group.Arrange();
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        float m_Alpha = 1f;
        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}
