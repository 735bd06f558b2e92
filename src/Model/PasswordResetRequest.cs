/*
 * Serializable request carrying an email, a password and a code.
 */
using System;

namespace Model
{
	[Serializable]
	public class PasswordResetRequest
	{
		public string email;
		public string password;
		public string code;
	}
}
