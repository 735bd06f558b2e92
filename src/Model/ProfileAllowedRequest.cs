/*
 * Serializable request body carrying one profile string.
 */
using System;

namespace Model
{
	[Serializable]
	public class ProfileAllowedRequest
	{
		public string profile;
	}
}
