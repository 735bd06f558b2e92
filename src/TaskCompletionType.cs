/// <summary>
/// Lists task kinds, mixing actions to perform with status levels to reach.
/// </summary>
public enum TaskCompletionType
{
    ChangeLanguage,
    PlayTutorial,
    BasicStatus,
    PlayAgentGames,
    AgentGamesStatus,
    PlayFreeGames,
    FreeGamesStatus,
    PlayCryptoGames,
    CryptoGamesStatus,
    NftReceivedStatus
}
