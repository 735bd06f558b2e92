/*
 * Serializable login reply holding a payload string and a token string.
 */
using System;

namespace Model
{
	[Serializable]
	public class LoginResponse
	{
		public string payload;
		public string token;
	}
}
