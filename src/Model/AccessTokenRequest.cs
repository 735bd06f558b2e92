/*
 * Serializable request body carrying a single access-token string.
 */
using System;

namespace Model
{
	[Serializable]
	public class AccessTokenRequest
	{
		public string accessToken;
	}
}
