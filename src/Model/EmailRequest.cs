/*
 * Serializable request body carrying a single email address field.
 */
using System;

namespace Model
{
	[Serializable]
	public class EmailRequest
	{
		public string email;
	}
}
