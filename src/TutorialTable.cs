/*
 * Menu handlers that start the tutorial match or open the how-to-play and wiki panels, each
 * skipping quietly when its manager instance is missing.
 */
using UnityEngine;

public class TutorialTable : MonoBehaviour
{
    public void StartTutorial()
    {
        DialogManager.Instance?.HideUtilityThirdWeb();
        if (MatchLoader.Instance)
        {
            StartCoroutine(MatchLoader.Instance.LoadTutorialReplacingCurrent());
        }
    }

    public void StartHowToPlay()
    {
        DialogManager.Instance?.ShowHowToPlayPanel();
    }
    
    public void StartWiki()
    {
        DialogManager.Instance?.ShowWikiPanel();
    }
}
