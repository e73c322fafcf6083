/*
 * Checks the evaluation record that WindowContext keeps for a license code. Each Open over one
 * in-memory Store loads what the previous instance saved, so the tests can follow counters across
 * instances and change the record or the code it is opened with.
 */
using LogicNP.CryptoLicensing;
using LogicNP.CryptoLicensing.NetStandard;
using Xunit;

namespace Security.Tests
{
	public class EvaluationRecordTests
	{
		private sealed class Store
		{
			public byte[] Record;
		}

		/// <summary>
		/// Both handlers set Handled, so the record lives only in store.Record and every Open with
		/// the same Store sees the last save.
		/// </summary>
		private static WindowContext Open(string code, Store store)
		{
			CryptoLicense license = new CryptoLicense(code, TestKeys.PublicBlob64);
			license.OnLoadEvaluationInfo += (sender, e) => { e.Data = store.Record; e.Handled = true; };
			license.OnSaveEvaluationInfo += (sender, e) => { store.Record = e.Data; e.Handled = true; };
			return new WindowContext(license);
		}

		[Fact]
		public void RunsAreCountedKeptAndUndone()
		{
			string code = TestKeys.UnsignedCode();
			Store store = new Store();
			WindowContext first = Open(code, store);
			Assert.Equal(0, first.InsertProject);
			first.NavigateAssembly();
			first.NavigateAssembly();
			Assert.Equal(2, first.ClearPciture);
			Assert.Equal(1, first.OrderView);
			Assert.Equal(1, first.InsertProject);

			WindowContext second = Open(code, store);
			Assert.False(second.TestActivator);
			Assert.Equal(2, second.ClearPciture);
			second.NavigateAssembly();
			Assert.Equal(3, second.ClearPciture);
			Assert.Equal(1, second.OrderView);
			// After UnregisterAddin a fresh instance reads 2 again, so the third run counted just
			// above is taken back.
			second.UnregisterAddin();
			Assert.Equal(2, Open(code, store).ClearPciture);

			second.InsertProject = 5;
			second.ReduceView = 7;
			WindowContext third = Open(code, store);
			Assert.Equal(5, third.InsertProject);
			Assert.Equal(7, third.ReduceView);
		}

		[Fact]
		public void ARecordWhoseCheckFailsIsTampered()
		{
			string code = TestKeys.UnsignedCode();
			Store store = new Store();
			Open(code, store).NavigateAssembly();
			byte[] good = store.Record;

			// Opening the good record with another result of TestKeys.UnsignedCode() is expected
			// to flag it, unlike the same code.
			Assert.True(Open(TestKeys.UnsignedCode(), store).TestActivator);
			store.Record = (byte[])good.Clone();
			// Raising one byte of a good record makes TestActivator true, and after FormatCommand
			// a fresh instance no longer flags it.
			store.Record[16]++;
			WindowContext changed = Open(code, store);
			Assert.True(changed.TestActivator);
			changed.FormatCommand();
			Assert.False(Open(code, store).TestActivator);

			store.Record = new byte[] { 1, 2, 3 };
			Assert.True(Open(code, store).TestActivator);
		}
	}
}
