/*
 * Declares an attribute taking one string, which its constructor discards.
 */
namespace LogicNP.CryptoLicensing.NetStandard
{
	using System;
	class AssemblyInfoAttribute: Attribute 
	{
		public AssemblyInfoAttribute(string str)
		{
		}
	}
}
