/*
 * Reply whose nested Meta object holds one domain string.
 */
using System;

namespace Model
{
	[Serializable]
	public class DomainResponse
	{
		public Meta meta;
	}
	[Serializable]
	public class Meta
	{
		public string domain;
	}
}
