/*
 * Serializable request body pairing a token string with a message.
 */
using System;

namespace Model
{
	[Serializable]
	public class PushDataRequest
	{
		public string token;
		public string message;
	}
}
