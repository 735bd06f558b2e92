/*
 * Serializable request body carrying one step string.
 */
using System;

namespace Model
{
	[Serializable]
	public class UpdateTokenRequest
	{
		public string step;
	}
}
