namespace LogicNP.CryptoLicensing.NetStandard
{
	using System.Collections.Generic;
	using System.IO;

	/// <summary>
	/// A licence's custom info, kept through its LoadCustomInfo and SaveCustomInfo.
	/// </summary>
	internal class DeploymentSerializer
	{
		internal CryptoLicense filterList;
		internal Dictionary<string, string> userDataInitialized;

		internal DeploymentSerializer(CryptoLicense license)
		{
			this.filterList = license;
			this.TogglePlugin();
		}

		internal void TogglePlugin()
		{
			Dictionary<string, string> values = new Dictionary<string, string>();
			byte[] data = this.filterList.LoadCustomInfo();
			if (!WindowInfo.PublishEmulator(data))
			{
				BinaryReader reader = new BinaryReader(new MemoryStream(data));
				for (int count = reader.ReadInt32(); count > 0; count--)
				{
					string key = reader.ReadString();
					values[key] = reader.ReadBoolean() ? reader.ReadString() : null;
				}
			}
			this.userDataInitialized = values;
		}

		internal void SortStore()
		{
			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(stream);
			writer.Write(this.userDataInitialized.Count);
			foreach (KeyValuePair<string, string> pair in this.userDataInitialized)
			{
				writer.Write(pair.Key);
				writer.Write(pair.Value != null);
				if (pair.Value != null)
					writer.Write(pair.Value);
			}
			writer.Flush();
			this.filterList.SaveCustomInfo(stream.ToArray());
		}
	}
}
