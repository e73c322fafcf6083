/*
 * Exercises CryptoLicense without any signed license. TestKeys supplies a public key blob, its
 * modulus and unsigned codes, and TestKeys.Refused() gives a license whose signature check fails.
 * Each test drives one area and asserts both results and the exact messages held per
 * LicenseStatus: status, key and code parsing, storage, encodings, parameter encryption, machine
 * codes, custom info, evaluation and deactivation records, copying and leases. Several tests open
 * a second instance with the same code to show what is kept across instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using LogicNP.CryptoLicensing;
using Xunit;

namespace Security.Tests
{
	public class LicenseTests
	{
		[Fact]
		public void ValidationRefusesEveryCodeWithItsReason()
		{
			CryptoLicense madeUp = new CryptoLicense("ABCDEFGHIJKLMNOP", TestKeys.NotABlob);
			Assert.False(madeUp.ValidateSignature());
			Assert.Equal(LicenseStatus.SignatureInvalid, madeUp.Status);
			// A key that is not an RSA blob is reported through the combined status text, prefixed
			// with the status name.
			Assert.Equal("SignatureInvalid: The key is not an RSA key blob.", madeUp.GetAllStatusExceptionsAsString());

			CryptoLicense empty = new CryptoLicense("", TestKeys.PublicBlob64);
			Assert.Equal(LicenseStatus.SignatureInvalid, empty.Status);
			// An empty code also fails as SignatureInvalid; StartsWith allows further text after
			// this reason.
			Assert.StartsWith("SignatureInvalid: The LicenseCode property is null or empty.", empty.GetAllStatusExceptionsAsString());

			CryptoLicense unsigned = TestKeys.Refused();
			Assert.False(unsigned.ValidateSignature());
			Assert.Equal(LicenseStatus.SignatureInvalid, unsigned.Status);
			// A well-formed code whose signature fails keeps no exception, so the combined text
			// falls back to the placeholder.
			Assert.Null(unsigned.GetStatusException(LicenseStatus.SignatureInvalid));
			Assert.Equal("SignatureInvalid: <no additional information>", unsigned.GetAllStatusExceptionsAsString());

			// The setter drops the spaces, and reading the exception straight after already gives
			// the malformed reason.
			unsigned.LicenseCode = "NOT BASE32 0001";
			Assert.Equal("NOTBASE320001", unsigned.LicenseCode);
			Assert.Equal("The license code is malformed.", unsigned.GetStatusException(LicenseStatus.SignatureInvalid).Message);

			// ResetStatus clears the held exception; reading Status validates again, which brings
			// it back.
			unsigned.ResetStatus();
			Assert.Null(unsigned.GetStatusException(LicenseStatus.SignatureInvalid));
			Assert.Equal(LicenseStatus.SignatureInvalid, unsigned.Status);
			Assert.NotNull(unsigned.GetStatusException(LicenseStatus.SignatureInvalid));
		}

		[Fact]
		public void ValidationKeyMustBeBase64()
		{
			// A key that is not Base64 throws at construction as a plain Exception wrapping the
			// FormatException, while an empty key throws ArgumentException instead.
			Exception e = Assert.Throws<Exception>(() => new CryptoLicense("code", "not base64!"));
			Assert.Equal("The validation key is invalid/malformed - a Base64 string is expected.", e.Message);
			Assert.IsType<FormatException>(e.InnerException);
			Assert.Throws<ArgumentException>(() => new CryptoLicense("code", ""));
		}

		[Fact]
		public void KeyBlobsThatAreMalformedAreRefused()
		{
			byte[] blob = Convert.FromBase64String(TestKeys.PublicBlob64);
			// Both blobs are still Base64 but not a usable key: one has byte 11 changed, named
			// here as the magic, and one has its last byte cut off. Each must give the
			// malformed-blob reason, not the not-a-blob one.
			byte[] wrongMagic = (byte[])blob.Clone();
			wrongMagic[11] = 0x33;
			byte[] truncated = blob.Take(blob.Length - 1).ToArray();
			foreach (byte[] bad in new[] { wrongMagic, truncated })
			{
				CryptoLicense license = new CryptoLicense(TestKeys.UnsignedCode(), Convert.ToBase64String(bad));
				Assert.Equal(LicenseStatus.SignatureInvalid, license.Status);
				Assert.Equal("The RSA key blob is malformed.", license.GetStatusException(LicenseStatus.SignatureInvalid).Message);
			}
		}

		[Fact]
		public void RefusedLicenseReportsAbsentLimitsAndRefusesSetters()
		{
			CryptoLicense license = TestKeys.Refused();
			// With no signed code every limit reads as absent. Ceilings and remaining counts give
			// short.MaxValue, current counts give 0, and the Has properties give false.
			Assert.Equal(short.MaxValue, license.NumberOfUsers);
			Assert.False(license.HasNumberOfUsers);
			Assert.False(license.HasMaxInstances);
			Assert.Equal(0, license.CurrentInstances);
			Assert.Equal(short.MaxValue, license.RemainingInstances);
			Assert.Equal(0, license.CurrentRuntime);
			Assert.Equal(short.MaxValue, license.RemainingRuntime);
			Assert.Equal(0, license.CurrentCumulativeRuntime);
			Assert.False(license.HasMaxCumulativeRuntime);
			Assert.False(license.HasMaxActivations);
			Assert.Equal(short.MaxValue, license.MaxUsageDays);
			Assert.Equal(0, license.CurrentUsageDays);
			Assert.Equal(short.MaxValue, license.RemainingUniqueUsageDays);
			Assert.False(license.HasMaxExecutions);
			Assert.Equal(short.MaxValue, license.RemainingExecutions);
			Assert.True(license.ValidAtDesignTime && license.ValidAtRunTime);
			Assert.False(license.ActivationsAreFloating || license.NotifyServiceOnValidation || license.EnableTamperChecking);
			Assert.False(license.IsFeaturePresent(LicenseFeatures.Feature1, true));
			Assert.False(license.IsFeaturePresentEx(1, true));
			Assert.Null(license.HostAssemblyName);
			Assert.False(license.HasHostAssemblyName);
			Assert.Null(license.ProfileName);
			Assert.Null(license.AllowedDomains);
			Assert.Equal(DateTime.MaxValue, license.LeaseExpires);
			Assert.False(license.HasLeaseExpires);
			Assert.Equal(string.Empty, license.LicenseServerMachineCodeAsString);
			Assert.Equal(0, license.FloatingHeartBeatInterval);

			// Setters of license fields throw InvalidOperationException on this license, even when
			// assigning null.
			Assert.Throws<InvalidOperationException>(() => license.NumberOfUsers = 5);
			Assert.Throws<InvalidOperationException>(() => license.MaxUsageDays = 30);
			Assert.Throws<InvalidOperationException>(() => license.ValidAtRunTime = false);
			Assert.Throws<InvalidOperationException>(() => license.HostAssemblyName = null);
			Assert.Throws<InvalidOperationException>(() => license.LeaseExpires = DateTime.Now);
			Assert.Throws<InvalidOperationException>(() => license.FloatingHeartBeatInterval = 5);
			Assert.Throws<InvalidOperationException>(() => license.ExplicitRunTimeLicenseCode = "x");
		}

		[Fact]
		public void UserDataIsParsedByField()
		{
			// Field names match whole. In a=1:ab=2, asking for ab gives 2 and a gives 1; a name
			// with no = gives null, and ba does not answer for a.
			Assert.Equal("2", CryptoLicense.GetUserDataFieldValueFromString("a=1:ab=2", "ab", ":"));
			Assert.Equal("1", CryptoLicense.GetUserDataFieldValueFromString("a=1:ab=2", "a", ":"));
			Assert.Null(CryptoLicense.GetUserDataFieldValueFromString("a=1:ab", "ab", ":"));
			Assert.Null(CryptoLicense.GetUserDataFieldValueFromString("ba=1", "a", ":"));

			// Split by #, the text gives k1=v1, an empty entry, k2=v=2, bare and k1=last. The
			// empty entry and bare add nothing, a value runs from the first =, and the later k1
			// wins, leaving 2 entries.
			Dictionary<string, string> values = CryptoLicense.ParseStringGetValues("k1=v1##k2=v=2#bare#k1=last", "#");
			Assert.Equal(2, values.Count);
			Assert.Equal("last", values["k1"]);
			Assert.Equal("v=2", values["k2"]);
			Assert.Empty(CryptoLicense.ParseStringGetValues("", "#"));

			CryptoLicense license = TestKeys.Refused();
			// The refused license has no user data, so parsing gives an empty dictionary and a
			// lookup gives null.
			Assert.Empty(license.ParseUserData(":"));
			Assert.Null(license.GetUserDataFieldValue("k", ":"));
		}

		[Fact]
		public void LicenseCodesAreKeptInIsolatedStorage()
		{
			// A fresh GUID keeps this isolated-storage path apart from other runs; the loader
			// names it in braces and still finds the saved code.
			string path = Guid.NewGuid().ToString();
			string code = TestKeys.UnsignedCode();
			CryptoLicense saver = new CryptoLicense(LicenseStorageMode.ToIsolatedStorage, path, TestKeys.PublicBlob64);
			saver.LicenseCode = code;
			Assert.True(saver.Save());

			CryptoLicense loader = new CryptoLicense(LicenseStorageMode.ToIsolatedStorage, "{" + path + "}", TestKeys.PublicBlob64);
			Assert.True(loader.Load());
			Assert.Equal(code, loader.LicenseCode);
			// Load succeeds even though the loaded code does not validate.
			Assert.Equal(LicenseStatus.SignatureInvalid, loader.Status);

			Assert.True(loader.Remove());
			Assert.False(loader.Load());
			// After Remove nothing is found, and the failed Load leaves LicenseCode empty rather
			// than null.
			Assert.Equal(string.Empty, loader.LicenseCode);
		}

		[Fact]
		public void LicenseCodesAreLoadedFromTheHostAssemblyAndNoneRefuses()
		{
			CryptoLicense embedded = new CryptoLicense(LicenseStorageMode.FromAssembly, "Security.Tests.license.txt", TestKeys.PublicBlob64);
			embedded.HostAssembly = typeof(LicenseTests).Assembly;
			Assert.True(embedded.Load());
			Assert.Equal("EMBEDDED-LICENSE-CODE", embedded.LicenseCode);
			// A license read from an assembly cannot be saved back; the reason is held under
			// NotValidated.
			Assert.False(embedded.Save());
			Assert.IsType<InvalidOperationException>(embedded.GetStatusException(LicenseStatus.NotValidated));

			embedded.AssemblyStoragePath = "Security.Tests.missing.txt";
			Assert.False(embedded.Load());
			Assert.Equal("The resource specified via the AssemblyStoragePath property was not found", embedded.GetStatusException(LicenseStatus.NotValidated).Message);

			CryptoLicense none = new CryptoLicense(LicenseStorageMode.None, TestKeys.PublicBlob64);
			Assert.False(none.Load());
			Assert.Equal("StorageMode property set to None", none.GetStatusException(LicenseStatus.NotValidated).Message);
		}

		[Fact]
		public void SerialsAreThirtyOneSymbolsOfTheAlphabet()
		{
			string serial = "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY-34567-8";
			Assert.True(CryptoLicense.IsSerial(serial));
			Assert.True(CryptoLicense.IsSerial("Z" + serial.ToLowerInvariant() + "Z"));
			// A serial has 31 symbols. 0 is outside the alphabet and dropping the first symbol is
			// refused, while lowercase and a Z on each side still pass.
			Assert.False(CryptoLicense.IsSerial(serial.Replace('8', '0')));
			Assert.False(CryptoLicense.IsSerial(serial.Substring(1)));
			Assert.False(CryptoLicense.IsSerial(null));

			CryptoLicense license = TestKeys.Refused();
			// Assigning a serial as the code throws. GetLicenseFromSerial tells text that is no
			// serial (NotASerial) from a serial it could not turn into a license (Failed).
			Assert.Throws<Exception>(() => license.LicenseCode = serial);
			Assert.Equal(SerialValidationResult.NotASerial, license.GetLicenseFromSerial("not a serial"));
			Assert.Equal(SerialValidationResult.Failed, license.GetLicenseFromSerial(serial));
			Assert.IsType<InvalidOperationException>(license.GetStatusException(LicenseStatus.SerialCodeInvalid));
		}

		[Fact]
		public void Base32AndBase64RoundTrip()
		{
			CryptoLicense license = new CryptoLicense();
			// One byte encodes to two symbols: 0x08 gives BA and 0xFF gives 96.
			Assert.Equal("BA", license.EncodeToBase32String(new byte[] { 0x08 }));
			Assert.Equal("96", license.EncodeToBase32String(new byte[] { 0xFF }));
			Random random = new Random(5);
			// Random data of 0 to 21 bytes, seeded so runs repeat, must round-trip through both
			// encodings. Base32 decoding ignores case and dashes.
			for (int length = 0; length <= 21; length++)
			{
				byte[] data = new byte[length];
				random.NextBytes(data);
				string base32 = license.EncodeToBase32String(data);
				Assert.DoesNotContain('Z', base32);
				Assert.Equal(data, license.DecodeFromBase32String(base32));
				Assert.Equal(data, license.DecodeFromBase32String(string.Join("-", base32.ToLowerInvariant().ToCharArray())));
				string base64 = license.EncodeToBase64String(data);
				Assert.Equal(data, license.DecodeFromBase64String(base64));
				Assert.Equal(base32, license.Base64StringToBase32String(base64));
				Assert.Equal(base64, license.Base32StringToBase64String(base32));
			}
			// Text outside the alphabet gives null instead of throwing, in both directions of
			// conversion.
			Assert.Null(license.DecodeFromBase32String("ABZ"));
			Assert.Null(license.Base32StringToBase64String("AB0"));
			Assert.Null(license.Base64StringToBase32String("not base64!"));
		}

		[Fact]
		public void ServiceParametersAreEncryptedByMode()
		{
			CryptoLicense license = TestKeys.Refused();
			// None passes text through unchanged; Compatible yields something other than plain
			// Base64 of the UTF-8 bytes yet decrypts back, and empty stays empty.
			license.ServiceParamEncryptionMode = ServiceParamEncryptionMode.None;
			Assert.Equal("plain", license.EncryptString("plain"));
			Assert.Equal("plain", license.DecryptString("plain"));

			license.ServiceParamEncryptionMode = ServiceParamEncryptionMode.Compatible;
			string compatible = license.EncryptString("héllo wörld");
			Assert.NotEqual(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("héllo wörld")), compatible);
			Assert.Equal("héllo wörld", license.DecryptString(compatible));
			Assert.Equal(string.Empty, license.EncryptString(""));

			license.ServiceParamEncryptionMode = ServiceParamEncryptionMode.RSA;
			// RSA output is the 16-byte MD5 of the UTF-8 text followed by 8-byte blocks. héllo
			// wörld is 13 bytes, and with the 4-byte length in front that is 17 bytes. Taken 7 at
			// a time, as the first block shows, that makes 3 blocks, so 16 + 24 = 40 bytes.
			byte[] plain = System.Text.Encoding.UTF8.GetBytes("héllo wörld");
			byte[] rsa = Convert.FromBase64String(license.EncryptString("héllo wörld"));
			Assert.Equal(MD5.HashData(plain), rsa.Take(16));
			Assert.Equal(16 + 8 * 3, rsa.Length);
			byte[] firstBlock = BitConverter.GetBytes(plain.Length).Concat(plain.Take(3)).ToArray();
			// The first block is the length and the first 3 text bytes read as an unsigned
			// little-endian number, raised to 65537 modulo TestKeys.Modulus.
			BigInteger expected = BigInteger.ModPow(new BigInteger(firstBlock, isUnsigned: true), 65537, TestKeys.Modulus);
			Assert.Equal(expected, new BigInteger(rsa.Skip(16).Take(8).ToArray(), isUnsigned: true));
			Assert.ThrowsAny<Exception>(() => license.DecryptString(Convert.ToBase64String(rsa)));

			// 1 is a fixed point of RSA, so the block 1 is an answer holding the one byte 0.
			byte[] answer = new byte[24];
			answer[16] = 1;
			// With the hash left zero the check fails with this message; with the MD5 of the byte
			// 0 in place, the same block decrypts to a one-character string.
			Exception e = Assert.Throws<Exception>(() => license.DecryptString(Convert.ToBase64String(answer)));
			Assert.Equal("Decryption failed - hash is invalid", e.Message);
			MD5.HashData(new byte[] { 0 }).CopyTo(answer, 0);
			Assert.Equal("\0", license.DecryptString(Convert.ToBase64String(answer)));

			CryptoLicense noBlob = new CryptoLicense("code", TestKeys.NotABlob);
			// A key that is not a blob makes encryption throw.
			Assert.ThrowsAny<Exception>(() => noBlob.EncryptString("x"));
		}

		[Fact]
		public void MachineCodeIsStableAndRefusedLicenseMatchesNone()
		{
			CryptoLicense license = TestKeys.Refused();
			byte[] code = license.GetLocalMachineCode();
			// The machine code is 16 bytes, equal for two instances (one made with no code or
			// key), and its string form is its Base64.
			Assert.Equal(16, code.Length);
			Assert.Equal(code, new CryptoLicense().GetLocalMachineCode());
			Assert.Equal(Convert.ToBase64String(code), license.GetLocalMachineCodeAsString());
			Assert.False(license.IsMachineCodeValid());
			Assert.False(license.IsLicenseServerMachineCodeValid());
		}

		[Fact]
		public void CustomInfoIsKeptAcrossInstancesOfOneCode()
		{
			// A second instance built from the same code reads back what the first set, a null
			// value included, while a license from TestKeys.Refused() finds none.
			string code = TestKeys.UnsignedCode();
			CryptoLicense first = new CryptoLicense(code, TestKeys.PublicBlob64);
			first.SetCustomInfo("name", "value");
			first.SetCustomInfo("empty", null);
			first.SetCustomInfo("gone", "soon");
			first.RemoveCustomInfo("gone");

			CryptoLicense second = new CryptoLicense(code, TestKeys.PublicBlob64);
			string value;
			Assert.True(second.TryGetCustomInfo("name", out value));
			Assert.Equal("value", value);
			Assert.True(second.TryGetCustomInfo("empty", out value));
			Assert.Null(value);
			Assert.False(second.TryGetCustomInfo("gone", out value));
			Assert.False(TestKeys.Refused().TryGetCustomInfo("name", out value));
			Assert.Throws<ArgumentNullException>(() => second.SetCustomInfo(null, "x"));

			// ResetCustomInfo clears what is kept for the code, so even a new instance finds
			// nothing.
			second.ResetCustomInfo();
			Assert.False(new CryptoLicense(code, TestKeys.PublicBlob64).TryGetCustomInfo("name", out value));
		}

		[Fact]
		public void CustomInfoHandlersTakeOverStorage()
		{
			string code = TestKeys.UnsignedCode();
			byte[] stored = null;
			CryptoLicense saver = new CryptoLicense(code, TestKeys.PublicBlob64);
			// Setting Handled in the save handler keeps the data out of the default store. A fresh
			// instance without a load handler finds nothing, and one whose load handler returns
			// the bytes finds k.
			saver.OnSaveCustomInfo += (sender, e) => { stored = e.Data; e.Handled = true; };
			saver.SetCustomInfo("k", "v");
			Assert.NotNull(stored);

			string value;
			Assert.False(new CryptoLicense(code, TestKeys.PublicBlob64).TryGetCustomInfo("k", out value));
			CryptoLicense loader = new CryptoLicense(code, TestKeys.PublicBlob64);
			loader.OnLoadCustomInfo += (sender, e) => { e.Data = stored; e.Handled = true; };
			Assert.True(loader.TryGetCustomInfo("k", out value));
			Assert.Equal("v", value);
		}

		[Fact]
		public void RefusedLicenseIsAnEvaluationLicenseThatHasNotExpired()
		{
			CryptoLicense license = TestKeys.Refused();
			int loads = 0;
			byte[] saved = null;
			// Handled is set in both handlers so the record stays with the test, and the counters
			// show which calls load or save it.
			license.OnLoadEvaluationInfo += (sender, e) => { loads++; e.Handled = true; };
			license.OnSaveEvaluationInfo += (sender, e) => { saved = e.Data; e.Handled = true; };
			Assert.True(license.IsEvaluationLicense());
			Assert.False(license.IsEvaluationExpired());
#pragma warning disable CS0618
			Assert.False(license.IsEvaluationTampered());
#pragma warning restore CS0618
			license.ResetEvaluationInfo();
			// The evaluation checks and ResetEvaluationInfo load nothing, while
			// RevertNotifyLicenseValidated loads once and saves a non-empty record.
			Assert.Equal(0, loads);

			license.RevertNotifyLicenseValidated();
			Assert.Equal(1, loads);
			Assert.NotEmpty(saved);
		}

		[Fact]
		public void DeactivationRecordsAreKeptPerRecordID()
		{
			CryptoLicense license = TestKeys.Refused();
			// Both deactivations give null for the refused license, and the reason is held under
			// Deactivated in the library's exact wording.
			Assert.Null(license.DeactivateLocally());
			Assert.Null(license.Deactivate());
			Assert.Equal("Cyptographic validation failed - signature invalid", license.GetStatusException(LicenseStatus.Deactivated).Message);

			// A record ID is stable for one license and name, differs for another refused license,
			// and is a GUID in braces (format B).
			string recordID = license.GetRecordGUID("record");
			Assert.Equal(recordID, license.GetRecordGUID("record"));
			Assert.NotEqual(recordID, TestKeys.Refused().GetRecordGUID("record"));
			Assert.True(Guid.TryParseExact(recordID, "B", out _));

			// Deleting with no ID returns true here. A record created for an ID is then seen by
			// this license but not by another refused one, until it is deleted.
			Assert.True(license.DeleteDeactivationRecord());
			Assert.False(license.IsDeactivationRecordPresent(recordID));
			Assert.True(license.CreateDeactivationRecord(recordID));
			Assert.True(license.IsDeactivationRecordPresent(recordID));
			Assert.False(TestKeys.Refused().IsDeactivationRecordPresent(recordID));
			Assert.True(license.DeleteDeactivationRecord(recordID));
			Assert.False(license.IsDeactivationRecordPresent(recordID));
		}

		[Fact]
		public void SettingsAreCopiedFromAnotherLicense()
		{
			CryptoLicense source = TestKeys.Refused();
			source.SetCustomInfo("k", "v");
			Assert.False(source.ValidateSignature());

			CryptoLicense copy = new CryptoLicense();
			// CopySettingsFrom brings the code and custom info but no validation key, so
			// validation fails for lack of a key.
			copy.CopySettingsFrom(source);
			Assert.Equal(source.LicenseCode, copy.LicenseCode);
			string value;
			Assert.True(copy.TryGetCustomInfo("k", out value));
			Assert.False(copy.ValidateSignature());
			Assert.StartsWith("The ValidationKey property is null or empty.", copy.GetStatusException(LicenseStatus.SignatureInvalid).Message);

			CryptoLicense withState = new CryptoLicense();
			// Unlike the plain copy, validating this one leaves no exception, as with the source.
			withState.CopySettingsFrom_WithState(source);
			Assert.False(withState.ValidateSignature());
			Assert.Null(withState.GetStatusException(LicenseStatus.SignatureInvalid));

			CryptoLicense settingsOnly = new CryptoLicense();
			// CopyLicenseSettingsFrom takes the limits but not the code.
			settingsOnly.CopyLicenseSettingsFrom(source);
			Assert.Null(settingsOnly.LicenseCode);
			Assert.Equal(source.MaxUsageDays, settingsOnly.MaxUsageDays);
		}

		[Fact]
		public void LeasesOfARefusedLicenseAreNotHeld()
		{
			CryptoLicense license = TestKeys.Refused();
			bool expired = false, beat = false;
			license.LeaseExpired += (sender, e) => expired = true;
			license.FloatingHeartBeat += (sender, e) => beat = true;
			license.ReleaseFloatingHeartbeatLicenseSlotOnDispose = true;
			// RenewLease reports the failed status, SurrenderLease still returns true, Dispose may
			// be called twice, and neither event is raised.
			Assert.Equal(LicenseStatus.SignatureInvalid, license.RenewLease());
			Assert.False(license.HasFloatingLeasePeriod);
			Assert.False(license.HasFloatingHeartBeatInterval);
			Assert.True(license.SurrenderLease());
			license.Dispose();
			license.Dispose();
			Assert.False(expired || beat);
		}

		[Fact]
		public void RefusedLicenseHasNoRunTimeCode()
		{
			CryptoLicense license = TestKeys.Refused();
			// No run-time code exists: the getter gives an empty string and the explicit code
			// stays null.
			Assert.Equal(string.Empty, license.GetRunTimeLicenseCode());
			Assert.False(license.HasSeparateRuntimeLicense);
			Assert.Null(license.ExplicitRunTimeLicenseCode);
		}

		[Fact]
		public void ActivationContextLimitComesFromUserData()
		{
			CryptoLicense license = TestKeys.Refused();
			license.ActivationContext = "context";
			license.AdditionalData = "data";
			Assert.Equal("context", license.ActivationContext);
			Assert.Equal(short.MaxValue, license.GetActivationContextLimit(""));
			Assert.Equal(0, license.GetActivationContextLimit("context"));
		}
	}
}
