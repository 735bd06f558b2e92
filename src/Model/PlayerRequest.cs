/*
 * Join request giving a player's wallet, domain, connection ID and target match ID.
 */
using System;

namespace Model
{
	[Serializable]
	public class PlayerRequest
	{
		public string playerWallet;
		public string domainName;
		public int connectionId;
		public string matchId;
	}
}
