/*
 * Serializable login request body holding an email and a password.
 */
using System;

namespace Model
{
	[Serializable]
	public class LoginRequest
	{
		public string email;
		public string password;
	}
}
