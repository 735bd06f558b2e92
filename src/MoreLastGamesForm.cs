/*
 * Shows a wallet's recent games filtered by category and sorted by date. Setup resets the view to
 * the agent category, newest first, and starts a load; the category buttons and the date header
 * change that state and reload. Each load clears the list, fetches up to ten games for the wallet
 * and type, sorts them and spawns one MoreLastGameItem per game. A shared cancellation source lets
 * a later load supersede an earlier one.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SocialPlatforms;
using Model;

public class MoreLastGamesForm : MonoBehaviour
{
    /// <summary>
    /// None is part of the date-header cycle, and the sort comparer treats it like Asc.
    /// </summary>
    private enum SortOrder { None, Desc, Asc }

    [Header("Panels")]
    [SerializeField] private GameObject loaderPanel;
    
    [Header("Controls")]
    [SerializeField] private TMP_Text shortWalletText;
    [SerializeField] private Image[]  optionImages;    // 3 фоновых Image для Agent/Free/Crypto
    [SerializeField] private Button[] optionButtons;   // 3 кнопки-обёртки для тех же категорий
    [SerializeField] private Color selectedColor = new Color(142f/255f, 142f/255f, 142f/255f, 1f);
    [SerializeField] private Color defaultColor = Color.white;

    [Header("Date Sort Icons")]
    [SerializeField] private Image descIcon;
    [SerializeField] private Image ascIcon;
    [SerializeField] private Sprite iconGrey;
    [SerializeField] private Sprite iconWhite;

    [Header("Content")]
    [SerializeField] private Transform container;
    [SerializeField] private GameObject itemPrefab;
    private string _walletName;
    private string _gameType;
    private SortOrder _dateSort = SortOrder.Desc;
    private CancellationTokenSource _cts;

    void Awake()
    {
        // Copying i into idx gives each listener its own index. Capturing i directly would leave
        // every button reading the final loop value.
        for (int i = 0; i < optionButtons.Length; i++)
        {
            int idx = i;
            optionButtons[i].onClick.AddListener(() => OnOptionClicked(idx));
        }
    }

    public void Setup(string walletName)
    {
        // Lowercased once so the wallet matches the lowercased fields each item compares against.
        _walletName = walletName.ToLower();
        _gameType     = "agent";
        _dateSort     = SortOrder.Desc;

        loaderPanel.SetActive(true);
        UpdateOptionButtons(_gameType);
        UpdateDateIcons();
        
        shortWalletText.text = ShortenAddress.Format(_walletName);
        
        LoadAndDisplayGames();
    }

    private void OnOptionClicked(int index)
    {
        _dateSort = SortOrder.Desc;

        // маппинг index → gameType
        switch (index)
        {
            case 0: _gameType = "agent"; break;
            case 1: _gameType = "free";    break;
            default: _gameType = "crypto";  break;
        }

        UpdateOptionButtons(_gameType);
        Refresh();
    }

    public void OnDateHeaderClick()
    {
        // Cycles None → Desc → Asc → None. For example, from Desc (1), (1 + 1) % 3 = 2 gives Asc.
        _dateSort = (SortOrder)(((int)_dateSort + 1) % 3);
        UpdateDateIcons();
        Refresh();
    }

    private void UpdateOptionButtons(string statType)
    {
        for (int i = 0; i < optionImages.Length; i++)
        {
            // определяем, активна ли кнопка i
            string key = i switch
            {
                0 => "agent",
                1 => "free",
                _ => "crypto"
            };
            bool isActive = key.Equals(statType, StringComparison.OrdinalIgnoreCase);

            // выбираем цвет и сразу ставим альфу = 1
            Color col = isActive ? selectedColor : defaultColor;
            // Alpha is forced to 1 so a transparent serialized color still renders opaque.
            col.a = 1f;
            optionImages[i].color = col;
        }
    }

    private void UpdateDateIcons()
    {
        descIcon.sprite = _dateSort == SortOrder.Desc ? iconWhite : iconGrey;
        ascIcon .sprite = _dateSort == SortOrder.Asc  ? iconWhite : iconGrey;
    }

    private async Task LoadAndDisplayGames()
    {
        // a newer load (another category or sort) replaces a running one
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        foreach (Transform child in container)
            Destroy(child.gameObject);

        GamesHistoryResponse response = null;
        try
        {
            response = await ProfileService.GetGamesHistoryAsync(_walletName, 10, _gameType);
        }
        catch (Exception e)
        {
            Debug.LogError($"[MoreLastGamesForm] Error loading games history: {e.Message}");
        }
        // Checked after the await: if a newer load replaced this one in the meantime, this result
        // is dropped and the list is left to the newer load.
        if (token.IsCancellationRequested) return;
        loaderPanel.SetActive(false);
        if (response == null) return;
        // Copied so sorting does not reorder the response's own collection.
        var games = new List<GameData>(response.games);
        games.Sort((a, b) => {
            var da = DateTime.Parse(a.createdAt);
            var db = DateTime.Parse(b.createdAt);
            // Desc compares b to a, giving newest first; Asc and None both sort oldest first.
            return _dateSort == SortOrder.Desc ? db.CompareTo(da) : da.CompareTo(db);
        });

        for (int i = 0; i < games.Count; i++)
        {
            GameData data = games[i];
            var go = Instantiate(itemPrefab, container);
            var item = go.GetComponent<MoreLastGameItem>();

            // Positions are 1-based after sorting, so the third game gets 3.
            item.SetupOther(data, _walletName, i + 1);
        }

        var rt = container.GetComponent<RectTransform>();
        // Forces the layout to recompute now so the new items are positioned in this frame.
        if (rt) LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
    }

    private void Refresh()
    {
        LoadAndDisplayGames();
    }

    public void Close()
    {
        Destroy(gameObject);
    }
}
