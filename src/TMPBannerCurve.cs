/*
 * Bends a TextMeshPro text into a banner arc. Each visible glyph is lifted by the baseline curve,
 * evaluated at the glyph's horizontal position within the text bounds and scaled by amplitude, and
 * can optionally be tilted along the curve's slope. Text changes, inspector edits and resizes mark
 * the text dirty. Update deforms every frame when continuousUpdate is on, and otherwise only when
 * the text is dirty or resized.
 */
using UnityEngine;
using TMPro;

[ExecuteAlways, RequireComponent(typeof(TMP_Text))]
public class TMPBannerCurve : MonoBehaviour
{
    /// <summary>
    /// The default curve rises from 0 at both ends to 12 at the middle, so the centre glyph is
    /// raised by 12 times amplitude.
    /// </summary>
    [SerializeField] private AnimationCurve baseline =
        new AnimationCurve(new Keyframe(0, 0), new Keyframe(.25f, 8), new Keyframe(.5f, 12), new Keyframe(.75f, 8), new Keyframe(1, 0));
    [SerializeField] private float amplitude = 1f;
    [SerializeField, Range(0, 1)] private float tiltFactor = 1f;
    [SerializeField] private float maxTiltDeg = 25f;
    [SerializeField] private bool rotateWithSlope;
    [SerializeField] private bool continuousUpdate = true;

    private TMP_Text text;
    private bool dirty;
    private Vector2 lastSize;

    private void OnEnable()
    {
        text = GetComponent<TMP_Text>();
        // The event fires for every TMP text in the scene, so OnTextChanged only reacts to this
        // component's text.
        TMPro_EventManager.TEXT_CHANGED_EVENT.Add(OnTextChanged);
        dirty = true;
    }
    private void OnDisable() => TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(OnTextChanged);

    private void OnValidate()                 => dirty = true;
    private void OnRectTransformDimensionsChange() => dirty = true;
    private void OnTextChanged(Object obj)    { if (obj == text) dirty = true; }

    private void Update()
    {
        // Comparing against lastSize catches size changes that arrive without a dimensions
        // callback.
        if (!continuousUpdate && !dirty && text.rectTransform.rect.size == lastSize)
            return;
        Deform();
        dirty          = false;
        lastSize       = text.rectTransform.rect.size;
    }

    private void Deform()
    {
        // Regenerating the mesh restores the unbent vertices, so offsets are applied afresh
        // instead of piling up frame after frame.
        text.ForceMeshUpdate(false, false);

        var info = text.textInfo;
        if (info.characterCount == 0) return;

        var bounds = text.textBounds;
        float minX = bounds.min.x, maxX = bounds.max.x;
        float width     = Mathf.Max(0.001f, maxX - minX);
        // This is the x distance that matches the 0.002 normalized step used to sample the slope;
        // with a width of 500 it is 1 unit.
        float deltaNorm = width * 0.002f;

        for (int i = 0; i < info.characterCount; i++)
        {
            var ci = info.characterInfo[i];
            if (!ci.isVisible) continue;

            int matIdx = ci.materialReferenceIndex;
            int vIdx   = ci.vertexIndex;
            var verts  = info.meshInfo[matIdx].vertices;
            // Vertices 0 and 2 are opposite corners of the glyph quad, so their midpoint is its
            // centre. Moving the quad to the origin makes the rotation spin it in place.
            var pivot  = (verts[vIdx] + verts[vIdx + 2]) * 0.5f;

            verts[vIdx]     -= pivot;
            verts[vIdx + 1] -= pivot;
            verts[vIdx + 2] -= pivot;
            verts[vIdx + 3] -= pivot;

            float xPos      = pivot.x;
            float normalized = Mathf.Clamp01((xPos - minX) / width);
            float offsetY   = baseline.Evaluate(normalized) * amplitude;
            float offsetYNext = baseline.Evaluate(Mathf.Clamp01(normalized + 0.002f)) * amplitude;

            float zRot = 0f;
            // atan2 of the rise over deltaNorm gives the slope angle. A rise of 0.05 over 1 unit
            // is about 2.9 degrees, before tiltFactor and the clamp to ±maxTiltDeg are applied.
            if (rotateWithSlope)
                zRot = Mathf.Clamp(Mathf.Atan2(offsetYNext - offsetY, deltaNorm) * Mathf.Rad2Deg * tiltFactor,
                    -maxTiltDeg, maxTiltDeg);

            var m = Matrix4x4.TRS(new Vector3(0, offsetY, 0), Quaternion.Euler(0, 0, zRot), Vector3.one);
            verts[vIdx]     = m.MultiplyPoint3x4(verts[vIdx])     + pivot;
            verts[vIdx + 1] = m.MultiplyPoint3x4(verts[vIdx + 1]) + pivot;
            verts[vIdx + 2] = m.MultiplyPoint3x4(verts[vIdx + 2]) + pivot;
            verts[vIdx + 3] = m.MultiplyPoint3x4(verts[vIdx + 3]) + pivot;
        }

        // The edited arrays belong to textInfo, and the change only shows once they are assigned
        // to each sub-mesh and UpdateGeometry is called.
        for (int i = 0; i < info.meshInfo.Length; i++)
        {
            var mesh = info.meshInfo[i];
            mesh.mesh.vertices = mesh.vertices;
            text.UpdateGeometry(mesh.mesh, i);
        }
    }
}
