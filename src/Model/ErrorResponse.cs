/*
 * Serializable reply carrying a single error text field.
 */
using System;

namespace Model
{
	[Serializable]
	public class ErrorResponse
	{
		public string error;
	}
}
