using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using GameHashes.Scripts;
using Mirror;
using Nethereum.Util;
using Thirdweb;
using Thirdweb.Examples;
using UnityEngine;
using Model;

// Custom SyncList as Mirror does not support ScriptableObjects out of the box
public class SyncListScriptableCard : SyncList<string>
{
}

// This class implements the IEqualityComparer<Card> interface
public class ScriptableCardComparer : IEqualityComparer<Card>
{
    // Returns whether or not the two objects are equal
    public bool Equals(Card firstObject, Card secondObject)
    {
        if (firstObject == null && secondObject == null)
            return true;

        if (object.ReferenceEquals(firstObject, null))
        {
            return false;
        }

        if (object.ReferenceEquals(secondObject, null))
        {
            return false;
        }

        if (object.ReferenceEquals(firstObject, secondObject))
        {
            return true;
        }

        return firstObject.index == secondObject.index;
    }

    public int GetHashCode(Card scriptableCard)
    {
        if (scriptableCard == null)
            return 0;

        string hashCode = scriptableCard.index.ToString() + scriptableCard.cardName;

        return hashCode.GetHashCode();
    }
}

public partial class Player : NetworkBehaviour
{
    #region Sync Varibles
    public readonly SyncList<string> HandCards = new();
    public readonly SyncList<string> TableCards = new();
    public readonly SyncList<string> SpectatorTableCards = new();

    [Header("Sync Via != Ready")]
    [SyncVar(hook = nameof(OnLocalHealthChanged))]
    public int playerHealth;
    [SyncVar(hook = nameof(OnLocalShieldChanged))]
    public int playerShield;
    [SyncVar(hook = nameof(OnLocalRedManaChanged))]
    public int playerRedMana;
    [SyncVar(hook = nameof(OnLocalGreenManaChanged))]
    public int playerGreenMana;
    [SyncVar(hook = nameof(OnLocalBlueManaChanged))]
    public int playerBlueMana;
    [SyncVar(hook = nameof(OnLocalRedIncomeChanged))]
    public int playerRedIncome;
    [SyncVar(hook = nameof(OnLocalGreenIncomeChanged))]
    public int playerGreenIncome;
    [SyncVar(hook = nameof(OnLocalBlueIncomeChanged))]
    public int playerBlueIncome;
    [SyncVar(hook = nameof(OnOpponentHealthChanged))]
    public int opponentHealth;
    [SyncVar(hook = nameof(OnOpponentShieldChanged))]
    public int opponentShield;
    [SyncVar(hook = nameof(OnOpponentRedManaChanged))]
    public int opponentRedMana;
    [SyncVar(hook = nameof(OnOpponentGreenManaChanged))]
    public int opponentGreenMana;
    [SyncVar(hook = nameof(OnOpponentBlueManaChanged))]
    public int opponentBlueMana;
    [SyncVar(hook = nameof(OnOpponentRedIncomeChanged))]
    public int opponentRedIncome;
    [SyncVar(hook = nameof(OnOpponentGreenIncomeChanged))]
    public int opponentGreenIncome;
    [SyncVar(hook = nameof(OnOpponentBlueIncomeChanged))]
    public int opponentBlueIncome;
    [SyncVar(hook = nameof(OnCastleChanged))]
    public CastleState myCastle = CastleState.Offline;

    [SyncVar(hook = nameof(OnPlayerTurnChanged))]
    public int playerTurn;
    [SyncVar]
    public string walletName;
    [SyncVar (hook = nameof(OnDomainWalletSync))]
    public string domainWallet;
    [SyncVar]
    public bool guestAccount;
    [SyncVar]
    public string firebaseToken;
    [SyncVar]
    public Match currentMatch;

    [SyncVar(hook = nameof(OnSpectatorMatchIdChanged))]
    public string spectatorMatchId = "";

    [SyncVar(hook = nameof(OnPlayerCountChanged))]
    public int playerCount;

    [SyncVar(hook = nameof(OnSpectatorCountChanged))]
    public int spectatorCount;

    #endregion

    [HideInInspector]
    public bool MyTurn;

    [HideInInspector]
    [SyncVar]
    public bool hasSyncedCastle = false;

    private readonly List<string> pendingCards = new();

    public void HighlightOpponentCard(int cardIndex) => CmdHighlightOpponentCard(cardIndex);

    [Command]
    void CmdHighlightOpponentCard(int cardIndex) => RpcHighlightOpponentCard(cardIndex);

    [ClientRpc]
    void RpcHighlightOpponentCard(int cardIndex) => PlayAreaController.Instance?.HighlightOpponentCard(cardIndex);

    public void HighlightOpponentCardDisable()
    {
        if (isLocalPlayer)
        {
            CmdHighlightOpponentCardDisable();
        }
    }

    [Command]
    void CmdHighlightOpponentCardDisable() => RpcHighlightOpponentCardDisable();

    [ClientRpc]
    void RpcHighlightOpponentCardDisable() => PlayAreaController.Instance?.DisableHighlightOpponentCards();

    [TargetRpc]
    void TargetMaintenanceWork() => LanrariaUIManager.Instance?.ActivateMaintenanceMode();

    [TargetRpc]
    void TargetOpponentCastleOffline() => CastleBattleDisplayManager.Instance?.ShowOpponentCastle((int)CastleState.Offline);

    [TargetRpc]
    void TargetSpectatorCastleOffline(string leftWallet)
    {
        if (spectatorMatch == null) return;
        // Check which wallet left and show its castle as offline
        if (leftWallet == _bottomWallet)
        {
            SpectatorCastleBattleManager.Instance.ShowPlayerCastle((int)CastleState.Offline);
        }
        else if (leftWallet == _topWallet)
        {
            SpectatorCastleBattleManager.Instance.ShowOpponentCastle((int)CastleState.Offline);
        }
    }

    [TargetRpc]
    void TargetSpectatorCastleJoin(string joinWallet, CastleState castleState)
    {
        if (spectatorMatch == null) return;
        if (joinWallet == _bottomWallet)
        {
            SpectatorCastleBattleManager.Instance.ShowPlayerCastle((int)castleState);
        }
        else if (joinWallet == _topWallet)
        {
            SpectatorCastleBattleManager.Instance.ShowOpponentCastle((int)castleState);
        }
    }

    [TargetRpc]
    void TargetVersionMismatch() => LanrariaUIManager.Instance?.ActivateForceUpdateMode();

    [TargetRpc]
    void TargetSetWalletOrder(string bottom, string top)
    {
        _bottomWallet = bottom;
        _topWallet = top;

        // If this is a spectator, refresh the UI now that we have wallet order
        if (!string.IsNullOrEmpty(spectatorMatchId) && isLocalPlayer)
        {
            ShowCastlesForSpectator();
        }
    }

    [ClientRpc]
    void RpcSetToken(string token)
    {
        thirdwebsdk.Instance?.SetToken(token);
    }

    void OnLocalHealthChanged(int _old, int _new)
    {
        PlayAreaController.Instance?.UpdatePlayerHealth(_old, _new);
        GameStatsUIManager.Instance?.UpdateHealth(_new);
        SpectatorStatsUiManager.Instance?.UpdatePlayerHealth(_new);
        if (myCastle != CastleState.Offline && myCastle != CastleState.Dead)
        {
            CastleBattleDisplayManager.Instance?.ShowPlayerCastle((int)myCastle);
        }
    }

    void OnLocalShieldChanged(int _old, int _new)
    {
        PlayAreaController.Instance?.UpdatePlayerShield(_old, _new);
        GameStatsUIManager.Instance?.UpdateShield(_new);
        SpectatorStatsUiManager.Instance?.UpdatePlayerShield(_new);
    }

    void OnLocalRedManaChanged(int _old, int _new)
    {
        PlayAreaController.Instance?.UpdateRedMana(_old, _new);
        GameStatsUIManager.Instance?.UpdateRedMana(_new);
        SpectatorStatsUiManager.Instance?.UpdatePlayerRedMana(_new);

        if (!MyTurn) return;

        GameCardUIManager.Instance?.HighlightInteractableCardsByMana();
    }

    void OnLocalGreenManaChanged(int _old, int _new)
    {
        PlayAreaController.Instance?.UpdateGreenMana(_old, _new);
        GameStatsUIManager.Instance?.UpdateGreenMana(_new);
        SpectatorStatsUiManager.Instance?.UpdatePlayerGreenMana(_new);

        if (!MyTurn) return;

        GameCardUIManager.Instance?.HighlightInteractableCardsByMana();
    }

    void OnLocalBlueManaChanged(int _old, int _new)
    {
        PlayAreaController.Instance?.UpdateBlueMana(_old, _new);
        GameStatsUIManager.Instance?.UpdateBlueMana(_new);
        SpectatorStatsUiManager.Instance?.UpdatePlayerBlueMana(_new);

        if (!MyTurn) return;

        GameCardUIManager.Instance?.HighlightInteractableCardsByMana();
    }

    void OnLocalRedIncomeChanged(int _old, int _new)
    {
        PlayAreaController.Instance?.UpdateRedIncome(_old, _new);
        SpectatorStatsUiManager.Instance?.UpdatePlayerRedMana(_new);
    }

    void OnLocalGreenIncomeChanged(int _old, int _new)
    {
        PlayAreaController.Instance?.UpdateGreenIncome(_old, _new);
        SpectatorStatsUiManager.Instance?.UpdatePlayerGreenMana(_new);
    }

    void OnLocalBlueIncomeChanged(int _old, int _new)
    {
        PlayAreaController.Instance?.UpdateBlueIncome(_old, _new);
        SpectatorStatsUiManager.Instance?.UpdatePlayerBlueMana(_new);
    }

    void OnOpponentHealthChanged(int _old, int _new)
    {
        PlayAreaController.Instance?.UpdateOpponentHealth(_old, _new);
        SpectatorStatsUiManager.Instance?.UpdateOpponentHealth(_new);
        if (myCastle != CastleState.Offline && myCastle != CastleState.Dead)
        {
            CastleBattleDisplayManager.Instance?.ShowOpponentCastle((int)myCastle);
        }
    }
    void OnOpponentShieldChanged(int _old, int _new)
    {
        PlayAreaController.Instance?.UpdateOpponentShield(_old, _new);
        SpectatorStatsUiManager.Instance?.UpdateOpponentShield(_new);
    }

    void OnOpponentRedManaChanged(int _old, int _new)
    {
        PlayAreaController.Instance?.UpdateRedMana(_old, _new);
        SpectatorStatsUiManager.Instance?.UpdateOpponentRedMana(_new);

        if (!MyTurn) return;

        GameCardUIManager.Instance?.HighlightInteractableCardsByMana();
    }

    void OnOpponentGreenManaChanged(int _old, int _new)
    {
        PlayAreaController.Instance?.UpdateGreenMana(_old, _new);
        SpectatorStatsUiManager.Instance?.UpdateOpponentGreenMana(_new);

        if (!MyTurn) return;

        GameCardUIManager.Instance?.HighlightInteractableCardsByMana();
    }

    void OnOpponentBlueManaChanged(int _old, int _new)
    {
        PlayAreaController.Instance?.UpdateBlueMana(_old, _new);
        SpectatorStatsUiManager.Instance?.UpdateOpponentBlueMana(_new);

        if (!MyTurn) return;

        GameCardUIManager.Instance?.HighlightInteractableCardsByMana();
    }

    void OnOpponentRedIncomeChanged(int _old, int _new)
    {
        PlayAreaController.Instance?.UpdateRedIncome(_old, _new);
        SpectatorStatsUiManager.Instance?.UpdateOpponentRedMana(_new);
    }

    void OnOpponentGreenIncomeChanged(int _old, int _new)
    {
        PlayAreaController.Instance?.UpdateGreenIncome(_old, _new);
        SpectatorStatsUiManager.Instance?.UpdateOpponentGreenMana(_new);
    }

    void OnOpponentBlueIncomeChanged(int _old, int _new)
    {
        PlayAreaController.Instance?.UpdateBlueIncome(_old, _new);
        SpectatorStatsUiManager.Instance?.UpdateOpponentBlueMana(_new);
    }

    void OnCastleChanged(CastleState _old, CastleState _new)
    {
        if (_new == CastleState.Offline)
        {
            CastleBattleDisplayManager.Instance?.ShowOpponentCastle((int)_new);
            return;
        }
        CastleBattleDisplayManager.Instance?.ShowPlayerCastle((int)_new);
    }

    void OnPlayerTurnChanged(int _old, int _new)
    {
        GameStatsUIManager.Instance?.UpdateTurn(_new, isLocalPlayer);
    }

    void OnDomainWalletSync(string _old, string _new)
    {
        if (isLocalPlayer)
        {
            PlayAreaController.Instance?.UpdateDomainWallet(_new);
        }
        else
        {
            PlayAreaController.Instance?.UpdateOpponentDomainWallet(_new);
        }
    }

    void OnSpectatorMatchIdChanged(string _old, string _new)
    {
        if (isLocalPlayer)
        {
            if (!string.IsNullOrEmpty(_new))
            {
                ShowCastlesForSpectator();
            }
            else
            {
                CastleBattleDisplayManager.Instance?.ResetStates();
            }
        }
    }

    void OnPlayerCountChanged(int _old, int _new)
    {
        if (isLocalPlayer && currentMatch != null && currentMatch.matchFull)
        {
            GameStatsUIManager.Instance?.UpdatePlayerCount(_new);
        }
    }

    void OnSpectatorCountChanged(int _old, int _new)
    {
        if (isLocalPlayer && currentMatch != null && currentMatch.matchFull)
        {
            GameStatsUIManager.Instance?.UpdateSpectatorCount(_new);
        }
    }

    [ClientRpc]
    public void RpcUpdateMatchList(List<Match> matches) => MatchMaker.Instance?.RedrawMatchList(matches);

    [Command]
    public void CmdSendPlayerChoice(int index) => MatchMaker.Instance?.CheckPlayerChoice(this, index);

    [ClientRpc]
    public void RpcHiddenStonePanel() => ChooseToStone.Instance?.HiddenStonePanel();

    [TargetRpc]
    public void TargetShowStonePanel(int stoneTime, int choiceState) => ChooseToStone.Instance?.ShowStonePanel(stoneTime, choiceState);

    [ClientRpc]
    public void RpcReloadStonePanel(int stoneTime) => ChooseToStone.Instance?.ReloadStonePanel(stoneTime);

    [ClientRpc]
    void RpcAnimateOpponentCardPlay(int index) => PlayAreaController.Instance?.AnimateOpponentCardPlay(index);

    [ClientRpc]
    void RpcAnimateOpponentCardSell(int index) => PlayAreaController.Instance?.AnimateOpponentCardSell(index);

    [ClientRpc]
    void RpcAnimateSpectatorOpponentCardPlay(int index)
    {
        if (!isLocalPlayer) return;
        if (SpectatorCardUIManager.Instance == null) return;
        SpectatorCardUIManager.Instance.AnimateOpponentCardPlay(index);
    }

    [ClientRpc]
    void RpcAnimateSpectatorPlayerCardPlay(int index)
    {
        if (!isLocalPlayer) return;
        if (SpectatorCardUIManager.Instance == null) return;
        SpectatorCardUIManager.Instance.AnimatePlayerCardPlay(index);
    }

    [ClientRpc]
    void RpcUpdateGameStats(int turn, int serverTime, string wallet)
    {
        if (!isLocalPlayer) return;

        if (currentMatch != null && currentMatch.matchFull)
        {
            if (!GameStatsUIManager.Instance) return;

            GameStatsUIManager.Instance.UpdateServerTurn(turn, serverTime, wallet);
        }
        else if (spectatorMatch != null)
        {
            if (!SpectatorStatsUiManager.Instance) return;

            SpectatorStatsUiManager.Instance.UpdateServerTurn(turn, serverTime, wallet);
        }
    }

    [ClientRpc]
    public void RpcUpdateDeckCount(int count) => GameCardUIManager.Instance?.UpdateDeckCount(count);

    [ClientRpc]
    public void RpcUpdateMatchBet(int bet) => PlayAreaController.Instance?.UpdateMatchBet(bet);

    public void PlaceLocalCardOnTable(string cardId)
    {
        if (HandCards.Contains(cardId)) CmdPlaceLocalCardOnTable(cardId);
        else
        {
            if (GameCardUIManager.Instance == null) return;
            GameCardUIManager.Instance.PlacedLocalCardOnTable(cardId);
        }
    }

    [Command] void CmdPlaceLocalCardOnTable(string cardId) => MatchMaker.Instance?.ProcessPlacingLocalCardOnTable(this, cardId);

    [ClientRpc]
    public void RpcRequestUserChoice(Ability ability)
    {
        // Set the panel to active and add a listener to the event
        List<Card> cards = new();
        foreach (var id in ability.targetedIds)
        {
            var card = GameCardUIManager.Instance.FindCardById(id);
            if (card == null) continue;
            cards.Add(card.card);
        }
        SelectorPanelManager.Instance.Init(ability.GetDescription(), cards, ability.AbilityAction, OnChoiceMade, isSpecial: ability.special);
    }

    void OnChoiceMade(Ability ability)
    {
        CmdOnChooseMade(ability);
        choicePanel.SetActive(false);
    }

    [Command]
    void CmdOnChooseMade(Ability ability) => MatchMaker.Instance.OnChooseMade(this, ability);

    public bool CanPayMana(Card card)
    {
        if (card == null) return false;
        return card.type switch
        {
            CardType.Red   => playerRedMana >= card.coast,
            CardType.Green => playerGreenMana >= card.coast,
            CardType.Blue  => playerBlueMana >= card.coast,
            _              => false,
        };
    }

    public int GetCardIndexById(string cardId)
    {
        for (var i = 0; i < HandCards.Count; i++)
        {
            if (HandCards[i] == cardId) return i;
        }
        return -1;
    }

    public void SurrenderTheMatch() => CmdSurrenderTheMatch();

    public void SkipTurn() => CmdSkipTurn();

    public void SetTurn(bool myTurn)
    {
        MyTurn = myTurn;
        RpcSetTurn(myTurn);
    }

    [ClientRpc]
    void RpcSetTurn(bool myTurn)
    {
        MyTurn = myTurn;
    }

    [Command]
    public void CmdLeaveSpectatorMatch()
    {
        this.spectatorMatch.CmdSpectatorLeft(this);
    }

    [TargetRpc]
    void TargetReturnToMainScene()
    {
        LanrariaGameManager.Instance?.MakeServerListRivalMatchStart();
        LanrariaUIManager.Instance.loginScene.CurrentLoadedMenu();
        LanrariaGameManager.Instance.thirdwebsdk.lanrariasdk.isCommandProcessing = false;

    }

    [Command]
    public void CmdSendSmile(int index)
    {
        if (spectatorCount > 0)
        {
            this.spectatorMatch.CmdSpectatorSendSmile(this, index, false);
        }
        else
        {
            MatchMaker.Instance.SendSmile(this, index, false);
        }
    }

    [ClientRpc]
    void RpcReceiveSmile(int index, bool player)
    {
        this.SmileReaction(index, player);
    }

    [ClientRpc]
    public void RpcAchievementLevelUp(string achievementName, int newLevel)
    {
        Debug.Log(achievementName + " is increased to " + newLevel);
        LanrariaGameManager.Instance.onGetAchievementLevel?.Invoke(achievementName, newLevel);
    }

    [Command]
    void CmdCheckClientVersion(string clientVersion) => ServerCheckClientVersion(clientVersion);

    void ServerCheckClientVersion(string clientVersion)
    {
        List<string> serverVersion = new(){"1.4.0"};

        // if the client version is supported, update the table
        if (serverVersion.Contains(clientVersion))
        {
            MatchMaker.Instance?.UpdateLocalTableUI(this);
        }
        else if(serverVersion.Contains("maintained"))
        {
            this.TargetMaintenanceWork();
        }
        else
        {
            this.TargetVersionMismatch();
        }
    }
}
