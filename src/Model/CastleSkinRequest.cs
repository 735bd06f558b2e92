/*
 * Request body naming the chosen castle skin as an integer.
 */
using System;

namespace Model
{
	[Serializable]
	public class CastleSkinRequest
	{
		public int selectedCastle;
	}
}
