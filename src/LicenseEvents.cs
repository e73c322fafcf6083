namespace LogicNP.CryptoLicensing
{
	using System;
	using System.Net;

	public delegate void InitWebRequestEventHandler(object sender, InitWebRequestEventArgs e);

	public delegate void LoadSaveCustomInfoEventHandler(object sender, LoadSaveCustomInfoEventArgs e);

	public delegate void LoadSaveEvaluationInfoEventHandler(object sender, LoadSaveEvaluationInfoEventArgs e);

	public delegate void FloatingHeartBeatHandler(object sender, FloatingHeartBeatEventArgs e);

	public delegate byte[] GetLocalMachineCodeEventHandler(object sender, EventArgs e);

	public delegate bool IsMachineCodeValidEventHandler(object sender, EventArgs e);

	public class InitWebRequestEventArgs : EventArgs
	{
		private HttpWebRequest request;

		public InitWebRequestEventArgs(HttpWebRequest request)
		{
			this.request = request;
		}

		/// <summary>
		/// The request about to be sent to the license service.
		/// </summary>
		public HttpWebRequest Request
		{
			get { return this.request; }
		}
	}

	public class LoadSaveCustomInfoEventArgs : EventArgs
	{
		internal byte[] data;
		internal bool handled;

		public LoadSaveCustomInfoEventArgs(byte[] data)
		{
			this.data = data;
		}

		/// <summary>
		/// The custom info: what is to be saved, or what a load handler hands back.
		/// </summary>
		public byte[] Data
		{
			get { return this.data; }
			set { this.data = value; }
		}

		/// <summary>
		/// Set by a handler that has loaded or saved the data itself, so isolated storage is not
		/// used.
		/// </summary>
		public bool Handled
		{
			get { return this.handled; }
			set { this.handled = value; }
		}
	}

	public class LoadSaveEvaluationInfoEventArgs : EventArgs
	{
		internal byte[] filterList;
		internal bool userDataInitialized;

		public LoadSaveEvaluationInfoEventArgs(byte[] data)
		{
			this.filterList = data;
		}

		/// <summary>
		/// The evaluation info: what is to be saved, or what a load handler hands back.
		/// </summary>
		public byte[] Data
		{
			get { return this.filterList; }
			set { this.filterList = value; }
		}

		/// <summary>
		/// Set by a handler that has loaded or saved the data itself, so isolated storage is not
		/// used.
		/// </summary>
		public bool Handled
		{
			get { return this.userDataInitialized; }
			set { this.userDataInitialized = value; }
		}
	}

	public class FloatingHeartBeatEventArgs : EventArgs
	{
		internal Exception filterList;
		internal FloatingHeartBeatResult userDataInitialized;
		internal DateTime parentGenerator;
		internal DateTime currentContainer;

		public FloatingHeartBeatEventArgs()
		{
		}

		public Exception Exception
		{
			get { return this.filterList; }
		}

		public FloatingHeartBeatResult Result
		{
			get { return this.userDataInitialized; }
		}

		public DateTime LastFailureTime
		{
			get { return this.parentGenerator; }
		}

		public DateTime LastSuccessTime
		{
			get { return this.currentContainer; }
		}
	}
}
