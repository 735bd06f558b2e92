using UnityEngine;

/// <summary>
/// A manager that makes sure that the quality settings are applied correctly.
/// </summary>
public class QualityManager : MonoBehaviour
{
    #region UnityEngine Methods

    private void Awake()
    {
        InitializeQualitySettings();
    }
    #endregion

    #region Private Methods

    /// <summary>
    /// Initializes the quality settings based on user preferences and saves it to PlayerPrefs.
    /// </summary>
    private void InitializeQualitySettings()
    {
        if (PlayerPrefs.HasKey("QualityLevel"))
        {
            QualitySettings.SetQualityLevel(PlayerPrefs.GetInt("QualityLevel"));
        }
        else
        {
            var defaultQualityIndex = 3;
            QualitySettings.SetQualityLevel(defaultQualityIndex);
            PlayerPrefs.SetInt("QualityLevel", defaultQualityIndex);
        }
    }
    #endregion
}
