/*
 * Keeps a single manager that rebuilds the match rows from a list of matches. Awake keeps the
 * first instance and destroys any later duplicate. Start prepares the lobby only when a local
 * player exists. UpdateMatchTable empties the container and spawns one row per match, choosing the
 * prefab by match type and fullness.
 */
using Thirdweb.Examples;
using UnityEngine;
using System.Collections.Generic;
using Newtonsoft.Json;
using Model;

public class MatchTableManager : MonoBehaviour
{
    public static MatchTableManager Instance;
    [SerializeField] private Transform matchesContainer;
    [SerializeField] private GameObject matchRowPrefab;
    [SerializeField] private GameObject matchFreeRowPrefab;
    
    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            return;
        }
        
        if (Instance != this)
        {
            Destroy(gameObject);
        }
    }
    
    private void Start()
    {
        if (Player.LocalPlayer == null){
            return;
        }
        DialogManager.Instance.ShowUtilityThirdWeb();
        if (!string.IsNullOrEmpty(Player.LocalPlayer.walletName))
        {
            // Amber is refreshed and match creation enabled only when the local player already has
            // a wallet name.
            Player.LocalPlayer.UpdateAmber();
            CreateMatchLogic.Instance.SetupEnable();
        }
    }

    public void UpdateMatchTable(List<Match> matches)
    {
        if (matchesContainer == null)
        {
            return;
        }

        // Destroy takes effect at the end of the frame, so old rows are still children during this
        // loop but are gone before the next frame renders.
        foreach (Transform child in matchesContainer)
        {
            Destroy(child.gameObject);
        }

        foreach (var match in matches)
        {
            // Only free matches that are not yet full use the free-row prefab. Full free matches
            // fall through to the regular row, which then shows them as started or finished.
            if (match.matchType == MatchType.Free && match.matchFull != true)
            {
                GameObject matchFreeRow = Instantiate(matchFreeRowPrefab, matchesContainer);
                matchFreeRow.GetComponent<MatchFreeRow>().InitialTableFreeMatch(match);
            }
            else
            {
                GameObject matchRow = Instantiate(matchRowPrefab, matchesContainer);
                matchRow.GetComponent<MatchRow>().InitialTableMatch(match);
            }
        }
    }
}
