namespace LogicNP.CryptoLicensing.NetStandard
{
	using System;
	using System.Reflection;
	using System.Threading;

	internal static class AssemblyLayout { internal static byte[] filterList; }
	internal static class SelectionDictionary { internal static string filterList; }
	internal static class TextFileLoader { internal static AssemblyName filterList; }
	internal static class AddinTable { internal static WindowContext filterList; }
	internal static class ActivatorQueue { internal static DeploymentSerializer filterList; }
	internal static class Line { internal static DeploymentOptions filterList; }
	internal static class MenuService { internal static ConnectionTable filterList; }
	internal static class PcitureHelper { internal static ManualResetEvent filterList; }
	internal static class PackageContext { internal static Thread filterList; }
	internal static class ProjectLoader { internal static Timer filterList; }
	internal static class FunctionEditor { internal static Assembly filterList; }
	internal static class ActionManager { internal static MethodBase filterList; }
	internal static class AssemblyEditor { internal static Type filterList; }
	internal static class DeviceCollection { internal static object[] filterList; }
	internal static class OptionsStream { internal static Exception filterList; }

	internal static class EditorSettings
	{
		internal static string[] DisposeAddin(int length) { return new string[length]; }
	}

	internal static class GroupScope
	{
		internal static char[] DisposeAddin(int length) { return new char[length]; }
	}

	internal static class DirectoryAttribute
	{
		internal static byte[] DisposeAddin(int length) { return new byte[length]; }
	}

	internal static class DiskProvider
	{
		internal static byte[][] DisposeAddin(int length) { return new byte[length][]; }
	}

	internal static class AddinResolver
	{
		internal static void DisposeAddin(ref TimeSpan span) { span = TimeSpan.Zero; }
	}

	internal static class NodeContext
	{
		internal static RuntimeTypeHandle DisposeAddin() { return typeof(CryptoLicense).TypeHandle; }
	}
}
