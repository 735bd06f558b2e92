/*
 * Serializable request body carrying one wallet address to look up.
 */
using System;

namespace Model
{
	[Serializable]
	public class GetDomainRequest
	{
		public string walletAddress;
	}
}
