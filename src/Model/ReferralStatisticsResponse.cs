/*
 * Referral list reply. Each item gives a referred wallet, its registration date, completion flags
 * for training, free, AI and crypto matches and rare NFT, and a completion time.
 */
using System;
using System.Collections.Generic;

namespace Model
{
	[Serializable]
	public class ReferralStatisticsItem
	{
		public string walletAddress;
		public string registerDate;
		public bool trainingCompleted;
		public bool freeMatchesCompleted;
		public bool aiMatchesCompleted;
		public bool cryptoMatchesCompleted;
		public bool rareNftReceived;
		public string completedAt;
	}

	[Serializable]
	public class ReferralStatisticsResponse
	{
		public List<ReferralStatisticsItem> referrals;
	}
}
