namespace LogicNP.CryptoLicensing
{
	using LogicNP.CryptoLicensing.NetStandard;
	using System;

	public partial class CryptoLicense
	{
		/// <summary>
		/// The machine code of this machine: the MD5 of its name, processor count and OS
		/// platform, the same for every user and run.
		/// </summary>
		public virtual byte[] GetLocalMachineCode()
		{
			return EmulatorOptions.DisposeAddin(Environment.MachineName + "|" + Environment.ProcessorCount + "|" + Environment.OSVersion.Platform, 32771u);
		}

		public string GetLocalMachineCodeAsString()
		{
			return Convert.ToBase64String(this.GetLocalMachineCode());
		}

		/// <summary>
		/// True when the licence's machine code equals this machine's, byte for byte.
		/// </summary>
		public virtual bool IsMachineCodeValid()
		{
			try
			{
				byte[] code = this.GetLocalMachineCode();
				return this.dataMap.Length == code.Length && WindowInfo.ListPane(this.dataMap, 0, code, 0, code.Length);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Releases what validation started: the floating slot, the heartbeat and lease threads,
		/// the runtime timers and the instance count.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			this.InsertMenuItem();
			this.AddOutline();
			this.EnableControl(true);
			this.NavigateTemplate();
			this.DisposeTemplate();
			this.DisposeVector(true);
		}

		/// <summary>
		/// An ID derived from the license code.
		/// </summary>
		public Guid ID
		{
			get { return new Guid(WindowInfo.ReduceView(this.parentGenerator)); }
		}

		public bool HasFloatingLeasePeriod
		{
			get
			{
				this.AllocateFile();
				return (this.optionsInitialized & ActivatorToken.logAvailable) != 0;
			}
		}

		internal bool PrintPartition()
		{
			return this.ActivationsAreFloating && this.HasFloatingLeasePeriod;
		}

		internal bool SplitTreeNode()
		{
			return this.ActivationsAreFloating && !this.HasFloatingLeasePeriod;
		}
	}
}
