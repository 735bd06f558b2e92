/*
 * Player profile reply. It holds IDs, referral ID, selected castle, email, wallet and domain, and
 * milestone flags for training, rare NFT and AI, free and crypto matches. It also keeps separate
 * win, lose and draw counters for free, agent and crypto games, plus created and updated times as
 * strings.
 */
using System;

namespace Model
{
	[Serializable]
	public class ProfileResponse
	{
		public int id;
		public int playerId;
		public string referralId;
		public int selectedCastle;
		public string email;
		public string walletAddress;
		public string domainAddress;
		public bool referralProgress;
		public bool trainingCompleted;
		public bool rareNftReceived;
		public bool aiMatchesCompleted;
		public bool freeMatchesCompleted;
		public bool cryptoMatchesCompleted;
		public int freeGamesWin;
		public int freeGamesLose;
		public int freeGamesDraw;
		public int agentGamesWin;
		public int agentGamesLose;
		public int agentGamesDraw;
		public int cryptoGamesWin;
		public int cryptoGamesLose;
		public int cryptoGamesDraw;
		public string createdAt;
		public string updatedAt;
	}
}
