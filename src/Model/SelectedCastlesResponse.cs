/*
 * Reply giving the selected castle numbers for the player and the opponent.
 */
using System;

namespace Model
{
	[Serializable]
	public class SelectedCastlesResponse
	{
		public int playerCastle;
		public int opponentCastle;
	}
}
