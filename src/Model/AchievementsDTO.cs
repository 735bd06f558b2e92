/*
 * Wrapper list of achievement records. Each record pairs static definition fields (id, code, name,
 * description, type, per-level thresholds) with one player's current value, progress, level and
 * completion flag.
 */
using System;
using System.Collections.Generic;

namespace Model
{
	[Serializable]
	public class AchievementsWrapper
	{
		public List<AchievementDTO> achievements;
	}
	[Serializable]
	public class AchievementDTO
	{
		// Static achievement fields from database
		public int id;
		public string code;
		public string name;
		public string description;
		public string type;
		public int[] thresholds;
        
		// Player-specific fields
		public long current;
		public long progress;
		public int level;
		public bool completed;
	}
}
