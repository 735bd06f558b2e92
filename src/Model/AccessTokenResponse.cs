/*
 * Serializable reply that returns one access-token string.
 */
using System;

namespace Model
{
	[Serializable]
	public class AccessTokenResponse
	{
		public string accessToken;
	}
}
