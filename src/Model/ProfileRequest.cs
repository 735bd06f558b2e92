/*
 * Serializable request body pairing a wallet address with a domain address.
 */
using System;

namespace Model
{
	[Serializable]
	public class ProfileRequest
	{
		public string walletAddress;
		public string domainAddress;
	}
}
