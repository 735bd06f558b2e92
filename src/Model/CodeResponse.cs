/*
 * Serializable reply that carries only a message string.
 */
using System;

namespace Model
{
	[Serializable]
	public class CodeResponse
	{
		public string message;
	}
}
