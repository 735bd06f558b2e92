/*
 * Serializable request body carrying one refresh-token string.
 */
using System;

namespace Model
{
	[Serializable]
	public class RefreshTokenRequest
	{
		public string refreshToken;
	}
}
