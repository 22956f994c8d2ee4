using System;
using System.IO;
using ObriTro;
using Xunit;

namespace ObriTro.Tests
{
	public class MSNManagerTests
	{
		[Fact]
		public void ConnectSignsInWithTheStoresPasswordAndStaysOutWithoutOne()
		{
			MSNManager manager = new MSNManager(Helpers.Store("secret", "key"), null, null, null, false);
			bool signedInEvent = false;
			manager.signedInEvent += (sender, e) => signedInEvent = true;
			manager.connect();
			Assert.True(signedInEvent);
			Assert.True(manager.getSignedIn());
			Assert.True(manager.getMessenger().Owner.Online);

			TextWriter console = Console.Out;
			StringWriter log = new StringWriter();
			Console.SetOut(log);
			try
			{
				MSNManager wrongKey = new MSNManager(Helpers.Store("secret", "other key"), null, null, null, false);
				wrongKey.connect();
				Assert.False(wrongKey.getSignedIn());
				Assert.False(wrongKey.getMessenger().Owner.Online);
			}
			finally
			{
				Console.SetOut(console);
			}
			Assert.Contains("Authentication failed", log.ToString());
		}
	}
}
