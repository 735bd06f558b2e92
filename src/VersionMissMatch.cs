/*
 * Backs a version-mismatch screen with two button actions: opening the page in WEBSITE through the
 * system browser, or quitting the application.
 */
using UnityEngine;

public class VersionMissMatch : MonoBehaviour
{
    private const string WEBSITE = "https://game-studio.example";
    private const string IOS = "https://apps.apple.com/app/example-app/id0000000000";
    private const string ANDROID = "https://play.google.com/store/apps/details?id=com.example.app";

    /// <summary>
    /// Opens WEBSITE on every platform.
    /// </summary>
    public void NavigateToStore()
    {
        Application.OpenURL(WEBSITE);
    }

    public void ExitForUpdate()
    {
        Application.Quit();
    }
}
