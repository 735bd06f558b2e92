// GameHistoryItem.cs
using UnityEngine;
using TMPro;
using Model;

public class GameHistoryItem : MonoBehaviour
{
    [Header("UI References")]
    public SpriteRenderer statusIcon;
    public TMP_Text     detailsText;

    [Header("Status Sprites")]
    public Sprite winnerIcon;
    public Sprite loseIcon;
    public Sprite drawIcon;
    public Sprite cancelIcon;

    /// <summary>
    /// Picks a status sprite and a localization key from one game record. The three wallet fields
    /// are lowercased before comparison, and currentWallet is compared with them as given.
    /// </summary>
    public void Setup(GameData gameData, string currentWallet)
    {
        string winner   = gameData.winner_wallet.ToLower();
        string creator  = gameData.creator_wallet.ToLower();
        string opponent = gameData.opponent_wallet.ToLower();

        // выбор иконки статуса
        if (currentWallet == creator && currentWallet == opponent)
        {
            statusIcon.sprite = cancelIcon;
        }
        else
        {
            if (winner != creator && winner != opponent)
                statusIcon.sprite = drawIcon;
            else if (winner == currentWallet)
                statusIcon.sprite = winnerIcon;
            else
                statusIcon.sprite = loseIcon;
        }

        // выбор ключа локализации для «деталей»
        string detailsKey;
        // The game type is matched case-insensitively by lowercasing it first, and any other type
        // falls back to the default key.
        switch (gameData.game_type.ToLower())
        {
            case "agent":  detailsKey = "player-match-history-agent";  break;
            case "free":   detailsKey = "player-match-history-free";   break;
            case "crypto": detailsKey = "player-match-history-crypto"; break;
            default:       detailsKey = "Your match is over "; break;
        }

        // применяем локализацию к тексту
        var locText = detailsText.GetComponent<CustomLocalizedText>();
        // The key is applied only when the details text has a CustomLocalizedText component;
        // without one the text stays as it was.
        if (locText != null)
        {
            locText.SetLocalizationKey(detailsKey);
        }
    }
}
