using UnityEngine;

/// <summary>
/// A manager that makes sure that the FPS settings are applied correctly.
/// </summary>
public class FPSManager : MonoBehaviour
{
    #region UnityEngine Methods

    private void Awake()
    {
        InitializeFPSSettings();
    }
    #endregion

    #region Private Methods

    /// <summary>
    ///     Initializes the FPS settings based on user preferences
    /// </summary>
    private void InitializeFPSSettings()
    {
        if (PlayerPrefs.HasKey("FPSPreference"))
        {
            var selectedIndex = PlayerPrefs.GetInt("FPSPreference");
            ApplyFPSSettings(selectedIndex);
        }
        else
        {
            var defaultIndex = 1;
            ApplyFPSSettings(defaultIndex);
        }
    }

    /// <summary>
    ///     Applies the FPS settings based on the selected index
    /// </summary>
    /// <param name="index">The selected index from the dropdown</param>
    private void ApplyFPSSettings(int index)
    {
        // Convert the selected index back to the FPS value
        var fpsValue = index switch
        {
            0 => 30,
            1 => 60,
            2 => 120,
            _ => 60
        };

        // Set the target frame rate
        Application.targetFrameRate = fpsValue;
    }

    #endregion
}
