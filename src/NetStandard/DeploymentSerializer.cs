namespace LogicNP.CryptoLicensing.NetStandard
{
	using System.Collections.Generic;
	using System.IO;

	/// <summary>
	/// A licence's custom info, kept through its LoadCustomInfo and SaveCustomInfo.
	/// </summary>
	internal class DeploymentSerializer
	{
		internal CryptoLicense license;
		internal Dictionary<string, string> values;

		internal DeploymentSerializer(CryptoLicense license)
		{
			this.license = license;
			this.TogglePlugin();
		}

		internal void TogglePlugin()
		{
			Dictionary<string, string> values = new Dictionary<string, string>();
			byte[] data = this.license.LoadCustomInfo();
			if (!WindowInfo.PublishEmulator(data))
			{
				BinaryReader reader = new BinaryReader(new MemoryStream(data));
				for (int count = reader.ReadInt32(); count > 0; count--)
				{
					string key = reader.ReadString();
					values[key] = reader.ReadBoolean() ? reader.ReadString() : null;
				}
			}
			this.values = values;
		}

		internal void Save()
		{
			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(stream);
			writer.Write(this.values.Count);
			foreach (KeyValuePair<string, string> pair in this.values)
			{
				writer.Write(pair.Key);
				writer.Write(pair.Value != null);
				if (pair.Value != null)
					writer.Write(pair.Value);
			}
			writer.Flush();
			this.license.SaveCustomInfo(stream.ToArray());
		}
	}
}
