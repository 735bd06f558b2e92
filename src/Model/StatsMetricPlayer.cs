/*
 * Per-player combat metrics, grouped as long counters and status values. PlayerData creates a
 * fresh instance for each player, so every value starts at zero or false.
 */
namespace Model
{
    public class StatsMetricPlayer
    {
        // ——— counters ———
        public long BigDamageOneTurn { get; set; }       // bigDamageOneTurn
        public long HealthDamage { get; set; }           // healthDamage
        public long DamageSelfTotal { get; set; }        // damageSelfTotal
        public long SandGlass { get; set; }              // sandGlass

        // ——— flags ———
        public bool JihnStatus { get; set; }        // jihnStatus
        public bool ExecutionStatus { get; set; }        // executionStatus
        /// <summary>
        /// Despite the flags heading, this property, DiscardCardCount and ExplosiveStatus are long
        /// counters, not booleans.
        /// </summary>
        public long MultiSelfDamage { get; set; }        // multiSelfDamage
        public bool DiscardStatus { get; set; }          // discardStatus
        public long DiscardCardCount { get; set; }          // discardCardCount
        public long ExplosiveStatus { get; set; }        // explosiveStatus
    }
}
