/*
 * Keeps per-player metric counters in PlayerData.Stat and advances the achievements tied to a
 * metric whenever that metric changes. Both writers update the counter first and then run the
 * completion check, which reads the new value back. A level-up is also sent to the client through
 * the Player on the player's connection, when one exists.
 */
using UnityEngine;
using Thirdweb.Examples.Scripts.Smartcontract;

namespace Thirdweb.Examples.Scripts.Network
{
    public static class StatTracker
    {
        public static void Add(PlayerData p, string code, long delta)
        {
            if (p == null) return;

            p.Stat.Add(code, delta);

            CheckAchievementCompletion(p, code);
        }

        public static void AddOnce(PlayerData p, string code)
        {
            if (p == null) return;

            // If Stat.AddOnce reports false, achievements are not rechecked.
            if (!p.Stat.AddOnce(code)) return;

            CheckAchievementCompletion(p, code);
        }

        public static long Get(PlayerData p, string metricCode)
        {
            // A null player reads as zero rather than throwing.
            if (p == null) return 0;
            return p.Stat.Get(metricCode);
        }

        private static void CheckAchievementCompletion(PlayerData p, string code)
        {
            if (p.PlayerAchievements == null || p.PlayerAchievements.Count == 0)
            {
                return;
            }

            foreach (var pa in p.PlayerAchievements)
            {
                if (pa.metricCode != code) continue;

                long cur = p.Stat.Get(code);
                int[] stars = pa.thresholds;

                if (stars == null || stars.Length == 0) 
                {
                    continue;
                }

                // Levels are read as 1-based: level n is tested against thresholds[n-1], clamped
                // so that level 0 or a level past the end still indexes inside the array.
                int starLevel = 
                    Mathf.Clamp(
                        pa.level - 1, 
                        0, 
                        stars.Length - 1
                    );
                int thresh = stars[starLevel];

                // With thresholds [10, 50, 100], level 1 and value 12 step to level 2, and the
                // next step needs 50. Level 3 at value 100 is marked completed below, with no RPC.
                // A value jumping from 0 to 120 still gains only one level per call.
                if (cur >= thresh && pa.level < stars.Length + 1 && !pa.completed)
                {
                    if (pa.level < stars.Length)
                    {
                        pa.level++;

                        Debug.Log(
                            $"[StatTracker] {p.WalletName} повысил уровень ачивки {pa.metricCode} → {pa.level}"
                        );

                        var active = GetActivePlayer(p);
                        active?.RpcAchievementLevelUp(
                            pa.name,
                            pa.level
                        );
                    }
                    else
                    {
                        pa.completed = true;
                        Debug.Log($"[StatTracker] {p.WalletName} полностью выполнил ачивку {pa.code}");
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the connection or its identity is missing, so the stats still change
        /// but no RPC is sent.
        /// </summary>
        private static Player GetActivePlayer(PlayerData playerData)
        {
            if (playerData.Conn != null && playerData.Conn.identity != null)
            {
                return playerData.Conn.identity.GetComponent<Player>();
            }
            return null;
        }
    }
}
