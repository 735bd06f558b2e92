/*
 * Verification request carrying an email, a password and a code.
 */
using System;

namespace Model
{
	[Serializable]
	public class VerifyCodeRequest
	{
		public string email;
		public string password;
		public string code;
	}
}
