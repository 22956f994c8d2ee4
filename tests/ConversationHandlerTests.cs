using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using ObriTro;
using XihSolutions.DotMSN;
using Xunit;

namespace ObriTro.Tests
{
	public class ConversationHandlerTests
	{
		private readonly List<string> calls = new List<string>();
		private readonly List<string> received = new List<string>();

		/// <summary>A back end whose delegates note what reaches them, and one contact in a conversation with it.</summary>
		private Switchboard Converse(bool fullVersion, out Messenger contact, out MSNManager manager)
		{
			manager = Helpers.Start(
				new Action<Contact, string>((sender, command) => calls.Add(sender.Mail + " " + command)),
				new Action<string>(text => calls.Add(text)),
				new Action<Contact, bool>((sender, editing) => calls.Add(sender.Mail + " " + editing)),
				fullVersion);
			manager.setRevisionPath(Path.GetFullPath("revisions"));
			contact = Helpers.SignInContact("contact", received);
			return Helpers.Open(contact, manager);
		}

		private void Send(Switchboard conversation, params string[] texts)
		{
			foreach (string text in texts)
				conversation.SendTextMessage(new TextMessage(text));
		}

		[Fact]
		public void DocumentRequestsReachTheTransferDelegateInAnyCase()
		{
			Switchboard conversation = Converse(false, out Messenger contact, out MSNManager manager);
			Send(conversation, "GET LATEST", "get transcript", "GET ORIGINAL", "GET WORKING", "GET REVISION 3", "get 3", "REQUEST CONTROL", "GET");
			string from = contact.Owner.Mail + " ";
			// Commands match in any case and are reported in capitals: "GET REVISION 3" and "get
			// 3" both give "3", "REQUEST CONTROL" gives "CONTROL", and a bare "GET" counts as
			// "LATEST".
			Assert.Equal(new[] { from + "LATEST", from + "TRANSCRIPT", from + "ORIGINAL", from + "WORKING", from + "3", from + "3", from + "CONTROL", from + "LATEST" }, calls);
		}

		[Fact]
		public void EditingAnnouncementsReachTheStatusDelegate()
		{
			Switchboard conversation = Converse(false, out Messenger contact, out MSNManager manager);
			Send(conversation, "ANNOUNCE EDITING", "announce edit done");
			// "ANNOUNCE EDITING" gives true and "announce edit done" false, each with the sender's
			// address.
			Assert.Equal(new[] { contact.Owner.Mail + " True", contact.Owner.Mail + " False" }, calls);
		}

		[Fact]
		public void HelpSendsTheCommandListTheFullOneOnlyInTheFullVersion()
		{
			Send(Converse(false, out Messenger contact, out MSNManager manager), "HELP");
			Assert.Contains("GET LATEST", received[0]);
			Assert.DoesNotContain("GET ORIGINAL", received[0]);
			// The viewer sees the help reply as its second call, prefixed with "me:".
			Assert.Equal("me:" + received[0], calls[1]);

			received.Clear();
			// Here "?" asks for help too.
			Send(Converse(true, out contact, out manager), "?");
			Assert.Contains("GET ORIGINAL", received[0]);
			Assert.Contains("VERSIONS", received[0]);
		}

		[Fact]
		public void VersionsListsThePartBeforeTheFirstDashOfEachRevision()
		{
			Switchboard conversation = Converse(false, out Messenger contact, out MSNManager manager);
			// The files are made after the conversation opens, under the folder whose full path
			// went to setRevisionPath.
			Directory.CreateDirectory("revisions");
			File.WriteAllText(Path.Combine("revisions", "1-report.doc"), "");
			File.WriteAllText(Path.Combine("revisions", "2-report-final.doc"), "");
			Send(conversation, "VERSIONS");
			// Each revision shows as the text before its first dash, on a line of its own:
			// "2-report-final.doc" gives "2".
			Assert.Contains("\r\n1\r\n", received[0]);
			Assert.Contains("\r\n2\r\n", received[0]);
			Assert.Equal("me:" + received[0], calls[1]);
		}

		[Fact]
		public void ChatIsShownAndRelayedToTheOtherOnlineContactsOnly()
		{
			Switchboard conversation = Converse(false, out Messenger contact, out MSNManager manager);
			List<string> other = new List<string>();
			// This contact only adds the back end and has no conversation open, yet still gets the
			// relayed text.
			Helpers.Add(Helpers.SignInContact("other", other), manager.getMessenger().Owner.Mail);
			Send(conversation, "hello");
			string relayed = contact.Owner.Name + " says:\r\n   hello";
			Assert.Equal(new[] { relayed }, calls);
			Assert.Equal(new[] { relayed }, other);
			Assert.Empty(received);
		}

		[Fact]
		public void EveryIncomingMessageIsAppendedToTheTranscript()
		{
			Switchboard conversation = Converse(false, out Messenger contact, out MSNManager manager);
			Send(conversation, "GET LATEST", "hello");
			Conversation group = Helpers.SignInContact("other", new List<string>()).CreateConversation();
			group.Invite(Helpers.Add(group.Messenger, manager.getMessenger().Owner.Mail));
			group.Invite(contact.Owner);
			// The other contact starts this conversation, so its message reaches the back end
			// through a session it did not open.
			Send(group.Switchboard, "hello both");
			FileStream metadata = manager.getMetaData();
			metadata.Seek(0, SeekOrigin.Begin);
			XmlDocument transcript = new XmlDocument();
			// The metadata holds message elements with no root, so the test wraps them before
			// parsing.
			transcript.LoadXml("<transcript>" + new StreamReader(metadata).ReadToEnd() + "</transcript>");
			XmlNodeList messages = transcript.DocumentElement.SelectNodes("message");
			// Commands such as "GET LATEST" are recorded as well as chat, in the order received.
			Assert.Equal(3, messages.Count);
			Assert.Equal(contact.Owner.Name, messages[1]["sender"].InnerText);
			Assert.Equal(DateTime.Now.ToString("yyyy.MM.dd"), messages[1]["date"].InnerText.Substring(0, 10));
			Assert.Equal("GET LATEST", messages[0]["text"].InnerText);
			Assert.Equal("hello", messages[1]["text"].InnerText);
			Assert.Equal("hello both", messages[2]["text"].InnerText);
		}

		[Fact]
		public void AClosedSessionIsLoggedAndReconnectedToSend()
		{
			Switchboard conversation = Converse(false, out Messenger contact, out MSNManager manager);
			// Leaving leaves the back end alone in the session, which closes it.
			string log = Helpers.Log(conversation.Leave);
			Assert.Contains("Contact left", log);
			Assert.Contains("Session closed", log);
			manager.broadcastMessage("still there?");
			Assert.Equal(new[] { "still there?" }, received);
		}
	}
}
