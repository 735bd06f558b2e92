/*
 * Three integer referral counters: registered, crypto and NFT.
 */
using System;

namespace Model
{
	[Serializable]
	public class ReferralStatsResponse
	{
		public int referralRegistered;
		public int referralCrypto;
		public int referralNft;
	}
}
