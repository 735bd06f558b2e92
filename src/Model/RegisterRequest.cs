/*
 * Registration request with an email, a password and a referrer ID.
 */
using System;

namespace Model
{
	[Serializable]
	public class RegisterRequest
	{
		public string email;
		public string password;
		public string referrerId;
	}
}
