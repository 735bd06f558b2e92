/*
 * Serializable request pairing an integer game ID with a winner string.
 */
using System;

namespace Model
{
	[Serializable]
	public class GameDataRequest
	{
		public int   gameId;
		public string winner;
	}
}
