/*
 * Serializable wrapper that nests one ProfileResponse under a profile field.
 */
using System;

namespace Model
{
	[Serializable]
	public class ProfileWrapper
	{
        
		public ProfileResponse profile;
	}
}
