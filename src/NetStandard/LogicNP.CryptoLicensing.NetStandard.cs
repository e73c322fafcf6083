/*
 * Builds a small in-memory tree from an XML stream and reads its attributes as typed values. It
 * also wraps a thread-pool timer that raises an event handler, and declares static values plus two
 * native Windows imports. PackageService.Parse returns an unnamed root whose children are the
 * document's top-level elements. Callers then walk Children or GetChildrenByName and read values
 * with the GetAttribute overloads, which return their default instead of throwing. ConnectionTable
 * starts its timer in the constructor, so ticks can arrive before the caller has stored the
 * instance; Stop or Dispose ends them.
 */
using System.Collections.Generic;
using System;
using System.Collections;
using System.Reflection;
using System.Xml;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Security.Cryptography;

[assembly: AssemblyVersionAttribute("1.0.0.0")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Security.Tests")]
namespace LogicNP.CryptoLicensing.NetStandard
{
    /// <summary>
    /// One XML element: its tag name, its child elements in document order, and its attributes
    /// keyed by local name; text, comments and other node kinds are not kept.
    /// </summary>
    internal class PackageService
    {
		internal string name;
		internal List<PackageService> children;
		internal Dictionary<string, string> attributes;

		public override string ToString()
		{
			return this.name;
		}

		/// <summary>
		/// Reads the field directly, so asking does not create an empty list the way Children does.
		/// </summary>
		internal bool HasChildren
		{
			get { return children != null ? children.Count > 0 : false; }
		}

		/// <summary>
		/// Created on first access, so callers can always add to it.
		/// </summary>
		internal List<PackageService> Children
		{
			get
			{
				if (this.children == null)
					this.children = new List<PackageService>();
				return this.children;
			}
		}

		/// <summary>
		/// Returns null rather than throwing when there are no children; Load relies on this to
		/// take the document element from the unnamed root.
		/// </summary>
		internal PackageService FirstChild
		{
			get { return children != null && children.Count > 0 ? children[0] : null; }
		}

		internal PackageService LastChild
		{
			get { return children != null && children.Count > 0 ?
				children[children.Count - 1] : null; }
		}

		internal Dictionary<string, string> Attributes
		{
			get
			{
				if (this.attributes == null)
					this.attributes = new Dictionary<string, string>();

				return this.attributes;
			}
		}

		/// <summary>
		/// Keeps a stack of open elements whose bottom entry is an unnamed root that is never
		/// popped. Each start element becomes a child of the current top. Only non-empty elements
		/// are pushed, because a self-closing element gets no EndElement to pop it. For
		/// "&lt;a&gt;&lt;b/&gt;&lt;c&gt;&lt;/c&gt;&lt;/a&gt;" the root gets child a, and a gets b
		/// and c. Two attributes with the same local name under different prefixes make
		/// Dictionary.Add throw out of this method.
		/// </summary>
		internal static PackageService Parse(XmlReader reader)
		{
			ArrayList stack = new ArrayList();
			stack.Add(new PackageService());

			while (reader.Read())
			{
				switch (reader.NodeType)
				{
					case XmlNodeType.Element:
						bool isEmpty = reader.IsEmptyElement;
						PackageService node = new PackageService();
						node.name = reader.Name;

						if (reader.HasAttributes)
						{
							reader.MoveToFirstAttribute();
							node.Attributes.Add(reader.LocalName, reader.Value);
							while (reader.MoveToNextAttribute())
								node.Attributes.Add(reader.LocalName, reader.Value);
						}

						(stack[stack.Count - 1] as PackageService).Children.Add(node);

						if (!isEmpty)
						{
							stack.Add(node);
						}
						break;
					case XmlNodeType.EndElement:
						// Pops the element this end tag closes, returning the top to its parent.
						stack.RemoveAt(stack.Count - 1);
						break;
				}
			}

			// This is the unnamed root, not the document element; the document element is its
			// first child.
			return stack[0] as PackageService;
		}

		/// <summary>
		/// Looks at direct children only, compared by exact, case-sensitive name; returns an empty
		/// list, never null.
		/// </summary>
		internal List<PackageService> GetChildrenByName(string childName)
		{
			List<PackageService> result = new List<PackageService>();
			if (this.children == null)
				return result;

			foreach (PackageService child in this.children)
			{
				if (child.name == childName)
					result.Add(child);
			}

			return result;
		}

		/// <summary>
		/// A missing key makes the dictionary indexer throw, and unparsable text makes int.Parse
		/// throw; the empty catch turns both into defaultValue. Parsing uses invariant culture, so
		/// "12" works but "1,200" does not.
		/// </summary>
		internal int GetAttribute(string key, int defaultValue)
		{
			int result = defaultValue;
			try
			{
				if (this.attributes != null)
				{
					string value = this.attributes[key];
					if (value != null)
						result = int.Parse(value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
				}
			}
			catch
			{
			}
			return result;
		}

		internal long GetAttribute(string key, long defaultValue)
		{
			long result = defaultValue;
			try
			{
				if (this.attributes != null)
				{
					string value = this.attributes[key];
					if (value != null)
						result = long.Parse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
				}
			}
			catch
			{
			}
			return result;
		}

		internal float GetAttribute(string key, float defaultValue)
		{
			float result = defaultValue;
			try
			{
				if (this.attributes != null)
				{
					string value = this.attributes[key];
					if (value != null)
						result = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
				}
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// The attribute holds DateTime ticks as a long, as written by UsageReport.Save; "0" gives
		/// DateTime.MinValue. A tick count outside DateTime's range throws and yields the default.
		/// </summary>
		internal DateTime GetAttribute(string key, DateTime defaultValue)
		{
			DateTime result = defaultValue;
			try
			{
				if (this.attributes != null)
				{
					string value = this.attributes[key];
					if (value != null)
					{
						long ticks = long.Parse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
						result = new DateTime(ticks);
					}
				}
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// bool.Parse accepts "True" or "False" in any case; anything else falls back to the
		/// default.
		/// </summary>
		internal bool GetAttribute(string key, bool defaultValue)
		{
			bool result = defaultValue;
			try
			{
				if (this.attributes != null)
				{
					string value = this.attributes[key];
					if (value != null)
						result = bool.Parse(value);
				}
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// Returns the stored text as is, including an empty string; only a missing key or no
		/// attributes at all yields the default.
		/// </summary>
		internal string GetAttribute(string key, string defaultValue)
		{
			string result = defaultValue;
			try
			{
				if (this.attributes != null)
				{
					string value = this.attributes[key];
					if (value != null)
						result = value;
				}
			}
			catch
			{
			}
			return result;
		}
	}

	/// <summary>
	/// Runs a System.Threading.Timer, whose callbacks arrive on thread-pool threads, and forwards
	/// each tick to the handler with this instance as sender.
	/// </summary>
	internal class ConnectionTable : IDisposable
	{
		private TimerCallback callback;
		private EventHandler tick;
		internal DateTime startTime;
		private Timer timer;

		/// <summary>
		/// dueTime and period are in milliseconds; startTime records the local time at creation.
		/// </summary>
		internal ConnectionTable(uint dueTime, uint period, EventHandler handler)
		{
			this.tick = handler;
			this.callback = new TimerCallback(this.OnTimer);
			this.timer = new Timer(this.callback, null, dueTime, period);
			this.startTime = DateTime.Now;
		}

		private void OnTimer(object state)
		{
			if (this.tick != null)
				this.tick(this, EventArgs.Empty);
		}

		/// <summary>
		/// Dispose through the interface goes through Stop, so both paths end the timer the same
		/// way.
		/// </summary>
		void IDisposable.Dispose()
		{
			this.Stop();
		}

		internal void Stop()
		{
			if (this.timer != null)
			{
				this.timer.Dispose();
				this.timer = ProjectLoader.filterList;
			}
		}
	}

	/// <summary>
	/// Holds static values read elsewhere and two Windows API imports: OrderComponent calls
	/// user32's GetSystemMetrics, and StrongNameSignatureVerificationEx checks an assembly file's
	/// strong-name signature through mscoree.
	/// </summary>
	internal class BuilderOptions
	{
		internal static IntPtr filterList = (IntPtr)0;
		internal static uint userDataInitialized = 1;
		internal static int parentGenerator = 2;
		internal static int currentContainer = 13;
		internal static int fontList = 14;
		internal static int dataToken = 8;
		internal static int optionsInitialized = 9;
		internal static int cancelInstance = 7;
		internal static int nextVariable;
		internal static int lineCount = 1;
		internal static int optionsDisposed = 5;
		internal static int idCount = 6;
		/// <summary>
		/// On platforms without user32.dll, calling this throws DllNotFoundException.
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "GetSystemMetrics", CharSet = CharSet.Auto, ExactSpelling = true)]
		public static extern int OrderComponent(int p0);
		[DllImport("mscoree.dll", EntryPoint = "StrongNameSignatureVerificationEx", CharSet = CharSet.Unicode)]
		internal static extern bool StrongNameSignatureVerificationEx(string p0, bool p1, ref bool p2);
	}
}
