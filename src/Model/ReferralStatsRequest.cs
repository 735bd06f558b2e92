/*
 * An empty serializable request body for referral statistics, with no fields.
 */
using System;

namespace Model
{
	[Serializable]
	public class ReferralStatsRequest
	{
	}
}
