namespace LogicNP.CryptoLicensing
{
	using System;

	/// <summary>
	/// Raised with a message when a license service call fails; adds no fields beyond the base
	/// exception.
	/// </summary>
	public class LicenseServiceException: Exception
	{
		#region Constructor
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="message">Message describing the exception.</param>
		public LicenseServiceException(string message) : base(message)
		{
		}
		#endregion
		} // End of LicenseServiceException class
		} // End of namespace LogicNP.CryptoLicensing
