/*
 * Serializable request body carrying one game-data message string.
 */
using System;

namespace Model
{
	[Serializable]
	public class PushGameDataRequest
	{
		public string message; 
	}
}
