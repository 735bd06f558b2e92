/*
 * Holds one player's session and match state: connection, wallet, domain, guest flag, Firebase
 * token, optional bot agent, hand, achievements, combat metrics, health, shield, turn, three mana
 * pools with their incomes, and a per-match MatchStat. The constructor sets the starting values.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using UnityEngine;
using Mirror;
using Model;

public class PlayerData
{
    // Сетевые/аккаунтные данные
    public NetworkConnection Conn { get; set; }
    public string FirebaseToken { get; set; }
    public string WalletName { get; set; }
    public string DomainName { get; set; }
    public bool Guest { get; set; } = false;
    
    // Ссылка на БОТа, если это агент
    public CardGameAgent Agent { get; set; }
    
    // Игровые свойства
    public List<string> HandCard { get; set; }
    
    // Достижения игрока (динамические)
    public List<PlayerAchievementInfo> PlayerAchievements { get; set; }
    
    public StatsMetricPlayer StatsMetrics { get; set; }
    public int Health { get; set; }
    public int Shield { get; set; }
    public bool Turn { get; set; }

    public int RedMana { get; set; }
    public int GreenMana { get; set; }
    public int BlueMana { get; set; }

    public int RedIncome { get; set; }
    public int GreenIncome { get; set; }
    public int BlueIncome { get; set; }

    public string IncomeCard { get; set; }  // Активная карта дохода
    public int IncomeCardValue { get; set; }  // Значение дохода карты

    public int ChoiceState { get; set; }
    public int LastPlayedTurn { get; set; }
    
    // Runtime‑статистика текущего матча
    public MatchStat Stat = new();

    /// <summary>
    /// firebaseToken may be null. Agent, IncomeCard and IncomeCardValue are left at their defaults
    /// here.
    /// </summary>
    public PlayerData(NetworkConnection conn, string walletName, string domainName, bool guestMode, [CanBeNull] string firebaseToken)
    {
        this.Conn = conn;
        this.FirebaseToken = firebaseToken;
        this.WalletName = walletName;
        this.DomainName = domainName;
        this.Guest = guestMode;
        
        // Each player gets its own lists and metrics, so none of them is null after construction.
        HandCard = new List<string>();
        StatsMetrics = new StatsMetricPlayer();
        PlayerAchievements = new List<PlayerAchievementInfo>();
        
        // Starting values: 30 health, 10 shield, 2 of each mana, 1 income per colour, ChoiceState
        // -1 and LastPlayedTurn 0.
        Health = 30;
        Shield = 10;
        Turn = false;

        RedMana = 2;
        GreenMana = 2;
        BlueMana = 2;

        RedIncome = 1;
        GreenIncome = 1;
        BlueIncome = 1;

        ChoiceState = -1;
        LastPlayedTurn = 0;
    }
}
