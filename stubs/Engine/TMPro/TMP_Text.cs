// Stand-in for TextMeshPro's text components (TMP_Text, TextMeshProUGUI) and their mesh data: the package is not
// served here. The text is kept and read back; ForceMeshUpdate lays the characters out as plain quads (a fixed
// advance per character, a fixed line height) so that code reading or bending the vertices works on real numbers.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace TMPro
{
    // Not abstract here (it is in TextMeshPro): the game's 48 serialized TMP_Text fields then get working blank texts
    // when no scene fills them, and RequireComponent(typeof(TMP_Text)) can add one.
    public class TMP_Text : MaskableGraphic
    {
        const float FontSize = 36f, Advance = 0.5f * FontSize, LineHeight = 1.2f * FontSize;

        string m_text = "";
        TMP_TextInfo m_textInfo;
        Bounds m_bounds;
        readonly List<Mesh> m_geometry = new List<Mesh>();

        /// <summary>Setting a different text raises TMPro_EventManager.TEXT_CHANGED_EVENT, as the mesh is rebuilt.</summary>
        public virtual string text
        {
            get => m_text;
            set
            {
                value ??= "";
                if (value == m_text) return;
                m_text = value;
                m_textInfo = null;
                TMPro_EventManager.TEXT_CHANGED_EVENT.Call(this);
            }
        }

        public TMP_TextInfo textInfo
        {
            get
            {
                if (m_textInfo == null) ForceMeshUpdate();
                return m_textInfo;
            }
        }

        public Bounds textBounds
        {
            get
            {
                if (m_textInfo == null) ForceMeshUpdate();
                return m_bounds;
            }
        }

        /// <summary>Lays out the current text: one quad (4 vertices) per visible character, left to right and
        /// line by line from the rect's top-left corner.</summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            var info = new TMP_TextInfo { characterCount = m_text.Length, characterInfo = new TMP_CharacterInfo[m_text.Length] };
            var verts = new List<Vector3>();
            var r = rectTransform != null ? rectTransform.rect : new Rect(0, 0, 0, 0);
            float x = r.xMin, top = r.yMax;
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue), max = new Vector3(float.MinValue, float.MinValue);
            for (int i = 0; i < m_text.Length; i++)
            {
                char c = m_text[i];
                var ci = new TMP_CharacterInfo { character = c, isVisible = !char.IsWhiteSpace(c), vertexIndex = verts.Count };
                if (c == '\n') { x = r.xMin; top -= LineHeight; }
                else if (ci.isVisible)
                {
                    var bl = new Vector3(x, top - LineHeight);
                    var tr = new Vector3(x + Advance, top);
                    verts.Add(bl);
                    verts.Add(new Vector3(bl.x, tr.y));
                    verts.Add(tr);
                    verts.Add(new Vector3(tr.x, bl.y));
                    min = new Vector3(Math.Min(min.x, bl.x), Math.Min(min.y, bl.y));
                    max = new Vector3(Math.Max(max.x, tr.x), Math.Max(max.y, tr.y));
                    x += Advance;
                }
                else x += Advance;
                info.characterInfo[i] = ci;
            }
            var mesh = new Mesh { name = name, vertices = verts.ToArray() };
            info.meshInfo = new[] { new TMP_MeshInfo { mesh = mesh, vertices = verts.ToArray() } };
            m_bounds = verts.Count == 0 ? new Bounds(Vector3.zero, Vector3.zero) : new Bounds((min + max) * 0.5f, max - min);
            m_textInfo = info;
        }

        /// <summary>Takes the given mesh as what this text shows for the material index.</summary>
        public void UpdateGeometry(Mesh mesh, int index)
        {
            while (m_geometry.Count <= index) m_geometry.Add(null);
            m_geometry[index] = mesh;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo;
        public TMP_MeshInfo[] meshInfo;
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public bool isVisible;
        public int materialReferenceIndex;
        public int vertexIndex;
    }

    public struct TMP_MeshInfo
    {
        public Mesh mesh;
        public Vector3[] vertices;
    }

    /// <summary>Lets code hear of a text object whose text changed.</summary>
    public static class TMPro_EventManager
    {
        public static readonly FastAction<Object> TEXT_CHANGED_EVENT = new FastAction<Object>();
    }

    public class FastAction<A>
    {
        readonly List<Action<A>> listeners = new List<Action<A>>();
        public void Add(Action<A> rhs) { if (!listeners.Contains(rhs)) listeners.Add(rhs); }
        public void Remove(Action<A> rhs) => listeners.Remove(rhs);
        public void Call(A a) { foreach (var l in listeners.ToArray()) l(a); }
    }
}
