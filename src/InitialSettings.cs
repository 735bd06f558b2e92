using Mirror;
using UnityEngine;

public class InitialSettings : NetworkBehaviour
{
    #region UnityEngine Methods

    /// <summary>
    ///     Called before the first frame update.
    /// </summary>
    private void Start()
    {
        // Check for saved preference
        if (PlayerPrefs.HasKey("ResolutionPreference"))
        {
            return;
        }

        // Get recommended resolution
        var recommendedResolution = gameObject.GetComponent<Settings>().FindBestResolutionIndex();
        // Save recommended resolution
        PlayerPrefs.SetInt("ResolutionPreference", recommendedResolution);
        PlayerPrefs.Save();
    }
    #endregion
}
