using System;
using System.Collections.Generic;
using ObriTro;
using XihSolutions.DotMSN;
using XihSolutions.DotMSN.DataTransfer;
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

			MSNManager wrongKey = new MSNManager(Helpers.Store("secret", "other key"), null, null, null, false);
			Assert.Contains("Authentication failed", Helpers.Log(wrongKey.connect));
			Assert.False(wrongKey.getSignedIn());
			Assert.False(wrongKey.getMessenger().Owner.Online);
		}

		[Fact]
		public void ContactsThatAddTheBackEndOnlineOrBeforeItSignsInEndUpOnItsForwardList()
		{
			List<string> received = new List<string>();
			CredentialStore store = Helpers.Store("secret", "key");
			Messenger early = Helpers.SignInContact("early", received);
			// early adds the back end's account before the back end signs in, and late does so
			// after. Both must end up on its forward list, in that order.
			Helpers.Add(early, store.GetAccount());
			MSNManager manager = new MSNManager(store, null, null, null, false);
			manager.connect();
			Messenger late = Helpers.SignInContact("late", received);
			Helpers.Add(late, store.GetAccount());

			Assert.Equal(new[] { early.Owner, late.Owner }, manager.getMessenger().ContactList.Forward);
			Assert.Contains(manager.getMessenger().Owner, late.ContactList.Reverse);
		}

		[Fact]
		public void PresenceAndFileOffersOfAContactReachTheFrontEnd()
		{
			MSNManager manager = Helpers.Start(null, null, null, false);
			Messenger contact = Helpers.SignInContact("contact", new List<string>());
			Switchboard conversation = Helpers.Open(contact, manager);
			List<bool> presence = new List<bool>();
			// Handlers are attached after the conversation opens, so only the two status changes
			// below are counted.
			manager.contactStatusChanged += (sender, e) => presence.Add(((ContactStatusChangeEventArgs)e).Contact.Online);
			MSNSLPInvitationEventArgs offer = null;
			manager.transferInviteReceived += (sender, e) => offer = (MSNSLPInvitationEventArgs)e;

			contact.Owner.Status = PresenceStatus.Offline;
			contact.Owner.Status = PresenceStatus.Online;
			conversation.OfferFile("report.doc");

			Assert.Equal(new[] { false, true }, presence);
			Assert.Same(contact.Owner, offer.Sender);
			Assert.Equal("report.doc", offer.Filename);
		}

		[Fact]
		public void AConversationAContactOpensIsServed()
		{
			List<string> commands = new List<string>();
			MSNManager manager = Helpers.Start(new Action<Contact, string>((sender, command) => commands.Add(sender.Mail + " " + command)), null, null, false);
			Messenger contact = Helpers.SignInContact("contact", new List<string>());

			// Each call opens a new conversation, and the back end serves both.
			Helpers.Open(contact, manager).SendTextMessage(new TextMessage("GET LATEST"));
			Helpers.Open(contact, manager).SendTextMessage(new TextMessage("GET 2"));

			Assert.Equal(new[] { contact.Owner.Mail + " LATEST", contact.Owner.Mail + " 2" }, commands);
		}

		[Fact]
		public void BroadcastReachesEveryOnlineContactOnTheForwardList()
		{
			MSNManager manager = Helpers.Start(null, null, null, false);
			List<string> talking = new List<string>(), silent = new List<string>(), offline = new List<string>();
			Messenger talkingContact = Helpers.SignInContact("talking", talking);
			// The contact answers the broadcast in a new conversation while it is still going out.
			Helpers.Open(talkingContact, manager).TextMessageReceived += (board, e) => Helpers.Open(talkingContact, manager);
			Messenger silentContact = Helpers.SignInContact("silent", silent);
			// This contact has the back end on its forward list but never opens a conversation.
			Helpers.Add(silentContact, manager.getMessenger().Owner.Mail);
			Messenger offlineContact = Helpers.SignInContact("offline", offline);
			Helpers.Add(offlineContact, manager.getMessenger().Owner.Mail);
			// Going offline after signing in must keep this contact out of the broadcast.
			offlineContact.Owner.Status = PresenceStatus.Offline;

			manager.broadcastMessage("text");

			// The talking contact gets the text once, even though it opens another conversation
			// while the broadcast is going out.
			Assert.Equal(new[] { "text" }, talking);
			Assert.Equal(new[] { "text" }, silent);
			Assert.Empty(offline);
		}
	}
}
