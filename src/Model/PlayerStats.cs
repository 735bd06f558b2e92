/*
 * Serializable win, loss and draw counts for one player.
 */
using System;

namespace Model
{
	[Serializable]
	public class PlayerStats
	{
		public int wins;
		public int loses;
		public int draws;
	}
}
