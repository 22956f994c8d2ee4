/*
 * Round-trips sign-in details through credentials.xml in a fresh folder. The password must not
 * appear in the file as plain text, and IsSynced must follow whether the held values match the
 * stored ones. A store read under another key gets the account back but a null password.
 */
using System.IO;
using ObriTro;
using Xunit;

namespace ObriTro.Tests
{
	public class CredentialStoreTests
	{
		[Fact]
		public void StoredDetailsLoadBackUnderTheSameKeyWithThePasswordEncrypted()
		{
			Helpers.NewFolder();
			CredentialStore store = new CredentialStore("key", false);
			store.SetAccount("backend@example.com");
			store.SetPassword("secret");
			store.SetFilename("report.doc");
			store.SetLatestVersion("2");
			Assert.False(store.IsSynced());
			store.StoreCredentials();
			Assert.True(store.IsSynced());
			Assert.DoesNotContain("secret", File.ReadAllText("credentials.xml"));

			CredentialStore loaded = new CredentialStore("key", true);
			Assert.True(loaded.IsSynced());
			Assert.Equal("backend@example.com", loaded.GetAccount());
			Assert.Equal("secret", loaded.GetPassword());
			Assert.Equal("report.doc", loaded.GetFilename());
			Assert.Equal("2", loaded.GetLatestVersion());
			loaded.SetPassword("secret");
			Assert.True(loaded.IsSynced());
			loaded.SetAccount("other@example.com");
			// A different value unsyncs; setting the same password, as just before, does not.
			Assert.False(loaded.IsSynced());
			loaded.LoadCredentials();
			Assert.True(loaded.IsSynced());
			Assert.Equal("backend@example.com", loaded.GetAccount());

			CredentialStore otherKey = new CredentialStore("other key", true);
			Assert.Equal("backend@example.com", otherKey.GetAccount());
			Assert.Null(otherKey.GetPassword());
		}
	}
}
