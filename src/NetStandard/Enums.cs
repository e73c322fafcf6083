namespace LogicNP.CryptoLicensing.NetStandard
{
	using System;

	/// <summary>
	/// How the validation key bytes are read: as they are, bit-flipped, or reversed.
	/// </summary>
	internal enum SelectionOptions
	{
		filterList = 0,
		userDataInitialized,
		parentGenerator
	}

	/// <summary>
	/// The cached outcome of the signature check: not checked yet, good or bad.
	/// </summary>
	internal enum TemplateEventArgs
	{
		filterList = 0,
		parentGenerator,
		userDataInitialized
	}

	/// <summary>
	/// The licence's flag word: one bit a setting or limit.
	/// </summary>
	[Flags]
	internal enum ActivatorToken : uint
	{
		userDataInitialized = 1u << 0,
		parentGenerator = 1u << 1,
		currentContainer = 1u << 2,
		dataToken = 1u << 3,
		optionsInitialized = 1u << 4,
		cancelInstance = 1u << 5,
		nextVariable = 1u << 6,
		lineCount = 1u << 7,
		optionsDisposed = 1u << 8,
		idCount = 1u << 9,
		previousUserData = 1u << 10,
		filterInitialized = 1u << 11,
		firstNames = 1u << 12,
		activeColor = 1u << 13,
		childPropStore = 1u << 14,
		childId = 1u << 15,
		previousPropStore = 1u << 16,
		logID = 1u << 17,
		captionToken = 1u << 18,
		categoryCount = 1u << 19,
		idEnabled = 1u << 20,
		syncObjectInstance = 1u << 21,
		containerInitialized = 1u << 22,
		urlInstance = 1u << 23,
		dataMap = 1u << 24,
		childTimer = 1u << 25,
		logAvailable = 1u << 26,
		urlDisposed = 1u << 27,
		activeQuery = 1u << 28,
		propStoreDisposed = 1u << 29,
		parentUri = 1u << 30,
		currentNames = 1u << 31,
		fontList = parentGenerator | currentContainer,
		colorCache = idCount | previousUserData | filterInitialized | childId,
		userDataMap = colorCache | captionToken
	}

	internal enum StubCollection : byte
	{
		filterList = 0
	}

	[Flags]
	internal enum PathSettings : byte
	{
		filterList = 0,
		userDataInitialized = 1,
		parentGenerator = 2,
		currentContainer = 4,
		fontList = 8,
		dataToken = 16,
		optionsInitialized = 32
	}

	/// <summary>
	/// Which parts of the host assembly's name the licence binds to.
	/// </summary>
	[Flags]
	internal enum NetworkHelper : byte
	{
		filterList = 0,
		userDataInitialized = 1,
		parentGenerator = 2,
		currentContainer = 4,
		fontList = 8,
		dataToken = 16,
		cancelInstance = 32,
		nextVariable = userDataInitialized | parentGenerator | currentContainer | fontList | dataToken | cancelInstance
	}

	/// <summary>
	/// How a feature is recorded in a usage report: one-off use, start or end.
	/// </summary>
	internal enum DialogTree
	{
		Use,
		Start,
		End
	}
}
