/*
 * Serializable reply carrying a single referral ID string.
 */
using System;

namespace Model
{
	[Serializable]
	public class ReferralResponse
	{
		public string referralId;
	}
}
