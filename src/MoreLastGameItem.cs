/*
 * Displays one entry of the extended game-history list: its position, both wallets shortened, a
 * date, and for crypto games the game id and stake. SetupOther fills these fields from a GameData
 * record. It picks a win, lose, draw or cancel sprite by comparing the lowercased wallets with the
 * viewer's wallet. SpawnTableCards replaces the cards under the grid with one SmallCard per card
 * code.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Model;

public class MoreLastGameItem : MonoBehaviour
{
    [Header("UI Elements")]
    public TMP_Text indexText;
    public Image  statusIcon;
    public TMP_Text gameIdText;
    public TMP_Text dateText;
    public TMP_Text stakeText;
    public TMP_Text creatorWalletText;
    public TMP_Text opponentWalletText;
    
    [Header("Status Sprites")]
    public Sprite winnerIcon;
    public Sprite loseIcon;
    public Sprite drawIcon;
    public Sprite cancelIcon;
    
    [Header("Card Spawning")]
    public GameObject       cardPrefab;
    public GridLayoutGroup  cardsGrid;

    /// Спавнит карточки в GridLayoutGroup.
    private void SpawnTableCards(List<string> tableCards)
    {
        // удаляем все старые карты
        foreach (Transform child in cardsGrid.transform)
            Destroy(child.gameObject);

        // создаём новые
        foreach (string cardCode in tableCards)
        {
            var go   = Instantiate(cardPrefab, cardsGrid.transform);
            var item = go.GetComponent<SmallCard>();
            item.SetCard(cardCode);
        }
    }
    
    public void SetupOther(GameData gameData, string currentWallet, int position)
    {
        indexText.text = $"{position}.";
        creatorWalletText.text  = ShortenAddress.Format(gameData.creator_wallet);
        opponentWalletText.text = ShortenAddress.Format(gameData.opponent_wallet);

        // Only the exact lowercase type "crypto" shows the id and stake. Other types put the
        // position in the id field and leave the stake text untouched.
        if (gameData.game_type == "crypto")
        {
            gameIdText.text = gameData.game_id;
            stakeText.text  = gameData.bet;
        }
        else
        {
            gameIdText.text = $"{position}.";
        }
        
        dateText.gameObject.SetActive(true);
        // createdAt is parsed with the current culture and shown as year-month-day. A value
        // DateTime.Parse cannot read throws here, and the status icon below is then never set.
        var dt = System.DateTime.Parse(gameData.createdAt);
        dateText.text = dt.ToString("yyyy-MM-dd");

        // выбор иконки статуса
        string winner   = gameData.winner_wallet.ToLower();
        string creator  = gameData.creator_wallet.ToLower();
        string opponent = gameData.opponent_wallet.ToLower();

        // Same rules as the match-history item: cancel when the viewer is both players, and draw
        // when the winner is neither. Otherwise it is a win or a loss, depending on whether the
        // winner is the viewer.
        if (currentWallet == creator && currentWallet == opponent)
        {
            statusIcon.sprite = cancelIcon;
        }
        else if (winner != creator && winner != opponent)
        {
            statusIcon.sprite = drawIcon;
        }
        else if (winner == currentWallet)
        {
            statusIcon.sprite = winnerIcon;
        }
        else
        {
            statusIcon.sprite = loseIcon;
        }
    }
}
