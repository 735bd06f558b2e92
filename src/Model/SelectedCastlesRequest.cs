/*
 * Serializable request naming a player wallet and an opponent wallet.
 */
using System;

namespace Model
{
	[Serializable]
	public class SelectedCastlesRequest
	{
		public string playerWallet;
		public string opponentWallet;
	}
}
