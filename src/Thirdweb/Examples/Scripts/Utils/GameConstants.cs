/*
 * Groups shared string constants into nested static classes for match types, notification keys and
 * a Web3 address, so callers compare against one definition.
 */
namespace Thirdweb.Examples.Scripts.Utils
{
    public class GameConstants
    {
        public static class MatchTypes
        {
            /// <summary>
            /// Lowercase tags for the three match kinds.
            /// </summary>
            public const string Crypto = "crypto";
            public const string Free = "free";
            public const string Agent = "agent";
        }

        public static class Notifications
        {
            /// <summary>
            /// Every key shares the player-notification- prefix, followed by a short hyphenated
            /// name.
            /// </summary>
            public const string ConnectWallet = "player-notification-connect-wallet";
            public const string AlreadyJoined = "player-notification-already-joined";
            public const string AlreadyInGame = "player-notification-already-in-game";
            public const string UserOffline = "player-notification-user-offline";
            public const string LowBalance = "player-notification-low-balance";
            public const string GuestWallet = "player-notification-guest-error";
        }

        public static class Web3
        {
            public const string NullAddress = "0x0000000000000000000000000000000000000000";
        }
    }
}
