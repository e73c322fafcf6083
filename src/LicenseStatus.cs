namespace LogicNP.CryptoLicensing
{
	using System;

	[Flags]
	public enum LicenseStatus
	{
		/// <summary>
		/// Zero means no failure bit is set. Compare with ==, because HasFlag(Valid) is true for
		/// every value.
		/// </summary>
		Valid = 0,
		NotValidated = 1,
		SerialCodeInvalid = 2,
		SignatureInvalid = 4,
		MachineCodeInvalid = 8,
		Expired = 16,
		UsageModeInvalid = 32,
		ActivationFailed = 64,
		UsageDaysExceeded = 128,
		UniqueUsageDaysExceeded = 256,
		ExecutionsExceeded = 512,
		EvaluationlTampered = 1024,
		GenericFailure = 2048,
		InstancesExceeded = 4096,
		RunTimeExceeded = 8192,
		CumulativeRunTimeExceeded = 16384,
		ServiceNotificationFailed = 32768,
		HostAssemblyDifferent = 65536,
		StrongNameVerificationFailed = 131072,
		Deactivated = 262144,
		DebuggerDetected = 524288,
		DomainInvalid = 1048576,
		DateRollbackDetected = 2097152,
		LocalTimeInvalid = 4194304,
		CryptoLicensingModuleTampered = 8388608,
		RemoteSessionDetected = 16777216,
		LicenseServerMachineCodeInvalid = 33554432,
		EvaluationDataLoadSaveFailed = 67108864,
		/// <summary>
		/// Union of every evaluation limit bit, 128+256+512+1024+8192+16384 = 26496. Test it with
		/// (status &amp; EvaluationExpired) != 0, since HasFlag needs all six bits set.
		/// </summary>
		EvaluationExpired = UsageDaysExceeded | UniqueUsageDaysExceeded | ExecutionsExceeded | EvaluationlTampered | RunTimeExceeded | CumulativeRunTimeExceeded
	}

	/// <summary>
	/// Later members take the implicit values 1, 2 and 3, so inserting a member renumbers the rest.
	/// </summary>
	public enum LicenseStorageMode
	{
		None = 0,
		ToRegistry,
		FromAssembly,
		ToIsolatedStorage
	}

	[Flags]
	public enum LicenseFeatures
	{
		DoesNotMatter = 0,
		Feature1 = 1,
		Feature2 = 1 << 1,
		Feature3 = 1 << 2,
		Feature4 = 1 << 3,
		Feature5 = 1 << 4,
		Feature6 = 1 << 5,
		Feature7 = 1 << 6,
		Feature8 = 1 << 7,
		Feature9 = 1 << 8,
		Feature10 = 1 << 9,
		Feature11 = 1 << 10,
		Feature12 = 1 << 11,
		Feature13 = 1 << 12,
		Feature14 = 1 << 13,
		Feature15 = 1 << 14,
		Feature16 = 1 << 15,
		Feature17 = 1 << 16,
		Feature18 = 1 << 17,
		Feature19 = 1 << 18,
		Feature20 = 1 << 19,
		Feature21 = 1 << 20,
		Feature22 = 1 << 21,
		Feature23 = 1 << 22,
		Feature24 = 1 << 23,
		Feature25 = 1 << 24,
		Feature26 = 1 << 25,
		Feature27 = 1 << 26,
		Feature28 = 1 << 27,
		Feature29 = 1 << 28,
		Feature30 = 1 << 29,
		/// <summary>
		/// The highest flag is 1 &lt;&lt; 30, which keeps every feature value a positive int.
		/// </summary>
		Feature31 = 1 << 30
	}

	public enum ServiceParamEncryptionMode
	{
		RSA = 0,
		Compatible,
		None
	}

	public enum SerialValidationResult
	{
		Success,
		Failed,
		NotASerial
	}

	public enum FloatingHeartBeatResult
	{
		Failed = 0,
		Succeeded = 1
	}
}
