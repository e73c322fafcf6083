namespace LogicNP.CryptoLicensing.NetStandard
{
	using System;
	using System.IO;
	using System.Text;

	/// <summary>
	/// A licence's evaluation info: first and last use, executions, unique days and cumulative
	/// minutes, kept through the licence's LoadEvaluationInfo and SaveEvaluationInfo with an MD5
	/// check over the values and the licence code.
	/// </summary>
	internal class WindowContext
	{
		internal CryptoLicense optionsInitialized;
		private DateTime firstUse = DateTime.MinValue;
		private DateTime lastUse = DateTime.MinValue;
		private int executions;
		private int uniqueDays;
		private int minutes;
		private bool tampered;

		private int countedExecutions;
		private bool countedDay;
		private DateTime firstUseBeforeCount = DateTime.MinValue;
		private DateTime lastUseBeforeCount = DateTime.MinValue;

		internal WindowContext(CryptoLicense license)
		{
			this.optionsInitialized = license;
			byte[] record = license.LoadEvaluationInfo();
			if (WindowInfo.PublishEmulator(record))
				return;
			try
			{
				BinaryReader reader = new BinaryReader(new MemoryStream(record));
				this.firstUse = new DateTime(reader.ReadInt64());
				this.lastUse = new DateTime(reader.ReadInt64());
				this.executions = reader.ReadInt32();
				this.uniqueDays = reader.ReadInt32();
				this.minutes = reader.ReadInt32();
				this.tampered = reader.ReadBoolean();
				byte[] check = reader.ReadBytes(16);
				this.tampered |= reader.BaseStream.Position != record.Length
					|| !WindowInfo.ListPane(check, 0, this.Check(record, record.Length - 16), 0, 16)
					|| this.lastUse > DateTime.Now;
			}
			catch (Exception)
			{
				this.tampered = true;
			}
		}

		private byte[] Check(byte[] values, int length)
		{
			byte[][] parts = DiskProvider.DisposeAddin(2);
			parts[0] = new byte[length];
			Buffer.BlockCopy(values, 0, parts[0], 0, length);
			parts[1] = Encoding.UTF8.GetBytes(this.optionsInitialized.parentGenerator ?? string.Empty);
			return EmulatorOptions.DisposeAddin(parts, 32771u);
		}

		private void Save()
		{
			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(stream);
			writer.Write(this.firstUse.Ticks);
			writer.Write(this.lastUse.Ticks);
			writer.Write(this.executions);
			writer.Write(this.uniqueDays);
			writer.Write(this.minutes);
			writer.Write(this.tampered);
			writer.Flush();
			byte[] values = stream.ToArray();
			writer.Write(this.Check(values, values.Length));
			writer.Flush();
			this.optionsInitialized.SaveEvaluationInfo(stream.ToArray());
		}

		/// <summary>
		/// Counts this run: one more execution, one more unique day on a calendar day not counted
		/// before.
		/// </summary>
		internal void NavigateAssembly()
		{
			DateTime now = DateTime.Now;
			this.firstUseBeforeCount = this.firstUse;
			this.lastUseBeforeCount = this.lastUse;
			if (this.firstUse == DateTime.MinValue)
				this.firstUse = now;
			this.countedDay = this.lastUse.Date < now.Date;
			if (this.countedDay)
				this.uniqueDays++;
			this.executions++;
			this.countedExecutions++;
			this.lastUse = now;
			this.Save();
		}

		/// <summary>
		/// Undoes what NavigateAssembly counted on this instance.
		/// </summary>
		internal void UnregisterAddin()
		{
			this.executions -= this.countedExecutions;
			if (this.countedDay)
				this.uniqueDays--;
			if (this.countedExecutions > 0)
			{
				this.firstUse = this.firstUseBeforeCount;
				this.lastUse = this.lastUseBeforeCount;
			}
			this.countedExecutions = 0;
			this.countedDay = false;
			this.Save();
		}

		/// <summary>
		/// Days of use, the first day counted as 1.
		/// </summary>
		internal int InsertProject
		{
			get { return this.firstUse == DateTime.MinValue ? 0 : Math.Max(0, (DateTime.Now.Date - this.firstUse.Date).Days + 1); }
			set
			{
				this.firstUse = DateTime.Now.AddDays(1 - value);
				this.Save();
			}
		}

		internal int OrderView
		{
			get { return this.uniqueDays; }
			set
			{
				this.uniqueDays = value;
				this.Save();
			}
		}

		internal int ClearPciture
		{
			get { return this.executions; }
			set
			{
				this.executions = value;
				this.Save();
			}
		}

		internal int ReduceView
		{
			get { return this.minutes; }
			set
			{
				this.minutes = value;
				this.Save();
			}
		}

		internal bool TestActivator
		{
			get { return this.tampered; }
		}

		internal void FormatCommand()
		{
			this.tampered = false;
			this.Save();
		}
	}
}
