/*
 * Serializable request body naming one player wallet.
 */
using System;

namespace Model
{
	[Serializable]
	public class PlayerStatsWalletRequest
	{
		public string playerWallet;
	}
}
