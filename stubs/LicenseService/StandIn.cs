// Stand-in for the licence service, which can't be had here: it is not the real service and
// rebuilds none of it. It refuses every licence request, so it issues, signs, activates and
// unlocks nothing; it answers only usage reports (the byte count of the decoded usageData) and
// pings (an empty result).
namespace LicenseService
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Net;
	using System.Security;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;

	public class StandIn : IDisposable
	{
		private readonly HttpListener listener = new HttpListener();

		/// <summary>
		/// Starts listening on the prefix, e.g. http://127.0.0.1:8731/.
		/// </summary>
		public StandIn(string prefix)
		{
			this.listener.Prefixes.Add(prefix);
			this.listener.Start();
			Task.Run(this.Serve);
		}

		public static void Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("usage: LicenseService <listening prefix, e.g. http://127.0.0.1:8731/>");
				Environment.Exit(2);
			}
			using (StandIn standIn = new StandIn(args[0]))
			{
				ManualResetEvent stop = new ManualResetEvent(false);
				Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
				Console.WriteLine("License service stand-in listening on " + args[0] + " (refuses every licence request); Ctrl+C stops it.");
				stop.WaitOne();
			}
		}

		private async Task Serve()
		{
			while (this.listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = await this.listener.GetContextAsync();
				}
				catch (Exception)
				{
					return;
				}
				string body = new StreamReader(context.Request.InputStream, Encoding.ASCII).ReadToEnd();
				string method = context.Request.Url.AbsolutePath.TrimEnd('/');
				method = method.Substring(method.LastIndexOf('/') + 1);
				string result;
				try
				{
					result = Answer(method, ParseForm(body));
				}
				catch (Exception e)
				{
					result = "##exception:" + e.Message;
				}
				byte[] response = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><string>" + SecurityElement.Escape(result) + "</string>");
				context.Response.ContentType = "text/xml; charset=utf-8";
				context.Response.OutputStream.Write(response, 0, response.Length);
				context.Response.Close();
			}
		}

		private static Dictionary<string, string> ParseForm(string body)
		{
			Dictionary<string, string> form = new Dictionary<string, string>();
			foreach (string pair in body.Split('&', StringSplitOptions.RemoveEmptyEntries))
			{
				int i = pair.IndexOf('=');
				string name = i < 0 ? pair : pair.Substring(0, i);
				form[WebUtility.UrlDecode(name)] = i < 0 ? string.Empty : WebUtility.UrlDecode(pair.Substring(i + 1));
			}
			return form;
		}

		private static string Answer(string method, Dictionary<string, string> form)
		{
			switch (method)
			{
				case "SendUsageReport":
					string usageData;
					if (!form.TryGetValue("usageData", out usageData))
						throw new InvalidOperationException("SendUsageReport: usageData is missing");
					return Convert.FromBase64String(usageData).Length.ToString();
				case "PingLicenseService":
					return string.Empty;
				default:
					return "##exception:" + method + " refused: this stand-in for the license service issues, signs, activates and unlocks no license";
			}
		}

		public void Dispose()
		{
			this.listener.Close();
		}
	}
}
