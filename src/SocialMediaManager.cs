/*
 * Button handlers that open the game's website, Telegram group and Discord server through
 * Application.OpenURL, and close the social panel through DialogManager.
 */
using DG.Tweening;
using UnityEngine;

public class SocialMediaManager : MonoBehaviour
{
    private Vector3[] originalScales;

    public void OpenGameWebsite()
    {
        Application.OpenURL("https://game-site.example/");
    }

    public void OpenTelegramGroup()
    {
        Application.OpenURL("https://t.me/example_group");
    }

    public void OpenDiscordServer()
    {
        Application.OpenURL("https://discord.gg/exampleinvite");
    }

    public void CloseSocialMediaPanel()
    {
        DialogManager.Instance.HideSocialNetworkPanel();
    }
}
