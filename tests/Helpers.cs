using System;
using System.Collections.Generic;
using System.IO;
using ObriTro;
using XihSolutions.DotMSN;
using Xunit;

// MSNManager and CredentialStore keep their files in the current folder, and Mono refuses a second
// open of metadata.txt in one process: tests run one at a time, each in a folder of its own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObriTro.Tests
{
	static class Helpers
	{
		/// <summary>An address on the stand-in network that no other test uses.</summary>
		public static string Address(string name)
		{
			return name + "-" + Guid.NewGuid().ToString("N") + "@example.com";
		}

		public static void NewFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), "obritro-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			Directory.SetCurrentDirectory(folder);
		}

		/// <summary>Stores the sign-in details in a new folder under the key, and reads them back under readKey.</summary>
		public static CredentialStore Store(string password, string readKey)
		{
			NewFolder();
			CredentialStore store = new CredentialStore("key", false);
			store.SetAccount(Address("backend"));
			store.SetPassword(password);
			store.StoreCredentials();
			return new CredentialStore(readKey, true);
		}

		/// <summary>A back end signed in as the front end starts it.</summary>
		public static MSNManager Start(Delegate transfer, Delegate viewer, Delegate status, bool fullVersion)
		{
			MSNManager manager = new MSNManager(Store("secret", "key"), transfer, viewer, status, fullVersion);
			manager.connect();
			return manager;
		}

		/// <summary>A contact played by another Messenger, signed in and online; the texts that reach it go into received.</summary>
		public static Messenger SignInContact(string name, List<string> received)
		{
			Messenger contact = new Messenger();
			contact.Credentials.Account = Address(name);
			contact.Credentials.Password = "password";
			contact.ConversationCreated += (sender, e) =>
				e.Conversation.Switchboard.TextMessageReceived += (board, text) => received.Add(text.Message.Text);
			contact.Connect();
			contact.Owner.Status = PresenceStatus.Online;
			return contact;
		}

		/// <summary>What the back end logs to the console while the action runs.</summary>
		public static string Log(Action action)
		{
			TextWriter console = Console.Out;
			StringWriter log = new StringWriter();
			Console.SetOut(log);
			try
			{
				action();
			}
			finally
			{
				Console.SetOut(console);
			}
			return log.ToString();
		}

		public static Contact Add(Messenger contact, string account)
		{
			Contact added = contact.ContactList.GetContact(account);
			contact.Nameserver.AddContactToList(added, MSNLists.ForwardList);
			return added;
		}

		/// <summary>The contact adds the back end's account and opens a conversation with it.</summary>
		public static Switchboard Open(Messenger contact, MSNManager manager)
		{
			Conversation conversation = contact.CreateConversation();
			conversation.Invite(Add(contact, manager.getMessenger().Owner.Mail));
			return conversation.Switchboard;
		}
	}
}
