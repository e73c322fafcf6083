namespace LogicNP.CryptoLicensing.NetStandard
{
	using System.Threading;

	/// <summary>
	/// A named semaphore that counts the licence's running instances. Named semaphores exist only
	/// on Windows; elsewhere the constructor throws.
	/// </summary>
	internal class DeploymentOptions
	{
		private Semaphore semaphore;

		internal DeploymentOptions(int initialCount, int maximumCount, string name)
		{
			this.semaphore = new Semaphore(initialCount, maximumCount, name);
		}

		internal bool WaitOne(int millisecondsTimeout, bool exitContext)
		{
			return this.semaphore.WaitOne(millisecondsTimeout, exitContext);
		}

		internal int DisposeAddin(int releaseCount)
		{
			return this.semaphore.Release(releaseCount);
		}

		internal void Close()
		{
			this.semaphore.Close();
		}
	}
}
