/*
 * Animates a mode-selection panel and reports the choice, or the panel closing, to listeners. On
 * Start the blocks' scales are recorded and collapsed to zero, then each block grows back with a
 * staggered OutBack tween. Re-enabling replays this, and disabling kills the tweens and collapses
 * the blocks again. A selection raises OnModeSelected and asks DialogManager to hide the panel.
 * Destroying the object raises OnClosed before both events are cleared.
 */
using System;
using DG.Tweening;
using UnityEngine;

public class PrefabChangeModeHandler : MonoBehaviour
{
    [Header("Anim")]
    public float            animationDuration       = 0.5f;
    public float            delayBetweenBlocks      = 0.1f;
    public GameObject[]     changeModeBlocks;

    private readonly Vector3 hiddenScale = Vector3.zero;
    private Vector3[]        originalScales;
    private bool             isInitialized;

    /* ---------------- public events ---------------- */
    public event Action<Mode> OnModeSelected;
    public event Action       OnClosed;           // panel destroyed → сообщить наружу

    /* ---------------- unity messages --------------- */
    void Start()
    {
        // Must run before any show call, since ShowChangeModeTable reads originalScales by the
        // same index.
        originalScales = new Vector3[changeModeBlocks.Length];
        for (int i = 0; i < changeModeBlocks.Length; i++)
        {
            originalScales[i] = changeModeBlocks[i].transform.localScale;
            changeModeBlocks[i].transform.localScale = hiddenScale;
        }
        isInitialized = true;
        ShowChangeModeTable();
    }

    /// <summary>
    /// OnEnable also fires before Start on the first activation, when originalScales is not yet
    /// filled. The flag skips that call, and Start plays the animation instead.
    /// </summary>
    void OnEnable()  { if (isInitialized) ShowChangeModeTable(); }
    void OnDisable() { HideChangeModeTable(); }

    void OnDestroy()
    {
        // Listeners are notified before being cleared, so a handler still runs on destroy but no
        // reference outlives the object.
        OnClosed?.Invoke();
        OnClosed       = null;
        OnModeSelected = null;            // на всякий случай
    }

    /* ---------------- animations ------------------- */
    private void HideChangeModeTable()
    {
        for (int i = changeModeBlocks.Length - 1; i >= 0; i--)
        {
            if (changeModeBlocks[i] == null) continue;
            // Running tweens are killed first so a half-finished show cannot push the block back
            // up after it is reset to zero.
            changeModeBlocks[i].transform.DOKill();
            changeModeBlocks[i].transform.localScale = hiddenScale;
        }
    }

    private void ShowChangeModeTable()
    {
        for (int i = 0; i < changeModeBlocks.Length; i++)
        {
            // Block i starts after i * delayBetweenBlocks. With the defaults and three blocks,
            // they start at 0, 0.1 and 0.2 s and settle by 0.7 s, overshooting slightly on the
            // way.
            changeModeBlocks[i].transform
                .DOScale(originalScales[i], animationDuration)
                .SetEase(Ease.OutBack)
                .SetDelay(i * delayBetweenBlocks);
        }
    }
    
    public void SelectAgent() => SelectMode(Mode.Agent);
    public void SelectFree()  => SelectMode(Mode.Free);
    public void SelectCrypto()=> SelectMode(Mode.Crypto);

    public void ClosePrefab()       => CloseInternal();

    /* ---------------- helpers ---------------------- */
    private void SelectMode(Mode mode)
    {
        // Listeners receive the mode before the panel is asked to close.
        OnModeSelected?.Invoke(mode);
        CloseInternal();                // сам panel закрывается
    }

    private void CloseInternal()
    {
        DialogManager.Instance?.HideChangeModePanel();
    }
}
