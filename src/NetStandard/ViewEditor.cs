namespace LogicNP.CryptoLicensing.NetStandard
{
	using System.Diagnostics;

	internal static class ViewEditor
	{
		/// <summary>
		/// True when a debugger is attached.
		/// </summary>
		internal static bool InsertProject()
		{
			return Debugger.IsAttached;
		}
	}
}
