/*
 * Fills one achievement row from an AchievementDTO with a localized name and description, a level
 * counter, a bar for progress toward the current level's threshold, and a circle with a percent
 * for progress toward the final threshold. The row registers with LocalizationManager while it
 * exists, so UpdateText re-runs Init on the stored DTO. Each Init resets both fills to zero and
 * tweens them up over one second.
 */
using DG.Tweening;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Model;

public class AchievementRow : MonoBehaviour, ILocalizable
{
    [Header("UI refs")]
    [SerializeField] public AchievementDTO achRow;
    [SerializeField] private TMP_Text nameTxt;
    [SerializeField] private TMP_Text descriptionText;
    [SerializeField] private TMP_Text lvlTxt;
    [SerializeField] private TMP_Text progressAllTimeTxt;
    [SerializeField] private TMP_Text progressValueTxt;
    [SerializeField] private Image progressAllTimeCircle;
    [SerializeField] private Image progressCurrentLevelBar;
    [SerializeField] private Image panelBackground;

    private void Awake()
    {
        LocalizationManager.Instance.RegisterLocalizedComponent(this);
    }
    private void OnDestroy()
    {
        LocalizationManager.Instance.UnregisterLocalizedComponent(this);
    }
    public void UpdateText()
    {
        // Does nothing until Init has stored a DTO.
        if (achRow != null) Init(achRow);
    }

    public void Init(AchievementDTO a)
    {
        achRow = a;
        nameTxt.text = LocalizationManager.Instance.GetLocalizedValue(a.name);
        descriptionText.text = LocalizationManager.Instance.GetLocalizedValue(a.description);
        // With null thresholds this shows the level over 0.
        lvlTxt.text = $"{a.level}/{a.thresholds?.Length ?? 0}";

        // The level is treated as 1-based and clamped into the array, so level 0 uses the first
        // entry and a level past the end uses the last. For example, thresholds [10, 50, 100],
        // level 2 and progress 30 give 50, shown as 30/50 with a 0.6 fill. With no thresholds the
        // divisor is 1.
        int currentThreshold = a.thresholds?.Length > 0 ? a.thresholds[Mathf.Clamp(a.level - 1, 0, a.thresholds.Length - 1)] : 1;
        int progressValue = Mathf.Clamp((int)a.progress, 0, currentThreshold);
        progressValueTxt.text = $"{progressValue}/{currentThreshold}";
        float fillLevel = currentThreshold > 0 ? (float)progressValue / currentThreshold : 0f;
        progressCurrentLevelBar.fillAmount = 0f;
        progressCurrentLevelBar.DOFillAmount(fillLevel, 1f).SetEase(Ease.OutCubic);

        // All-time progress is measured against the last threshold. With the same example, 30 of
        // 100 gives 0.3, printed as 30%, because the 0.## format drops trailing zeros while 1/3
        // would print 33.33%.
        int maxThreshold = a.thresholds?.Length > 0 ? a.thresholds[a.thresholds.Length - 1] : 1;
        float percentComplete = maxThreshold > 0 ? (float)Mathf.Clamp((int)a.progress, 0, maxThreshold) / maxThreshold : 0f;
        progressAllTimeTxt.text = $"{percentComplete * 100f:0.##}%";
        progressAllTimeCircle.fillAmount = 0f;
        progressAllTimeCircle.DOFillAmount(percentComplete, 1f).SetEase(Ease.OutCubic);

        // This is a case-insensitive match, and rows of any other type keep the prefab's
        // background color.
        if (!string.IsNullOrEmpty(a.type) && a.type.ToLower() == "extra" && panelBackground != null)
        {
            panelBackground.color = new Color32(255, 91, 91, 255);
        }
    }
}
