/*
 * Signs in a back end from the command line and prints what each of its delegates and events
 * receives. Each remaining argument is then signed in as a contact that adds the back end and goes
 * online. Only the first contact opens a conversation with the back end, and every console line
 * goes into it until input ends. All handlers are attached before connect, because sign-in and
 * presence events can be raised during the calls that cause them.
 */
using System;
using XihSolutions.DotMSN;
using XihSolutions.DotMSN.DataTransfer;

namespace ObriTro.Example
{
    /// <summary>
    /// Does the front end's part: hands the back end delegates that print what reaches them, then
    /// plays the contacts on the stand-in network. Every line typed is sent by the first contact.
    /// </summary>
    public static class Program
    {
        private const string Key = "example key";

        public static int Main(string[] args)
        {
            // At least one contact address must follow the account, password and revision folder.
            // That also ensures first is set before the reading loop.
            if (args.Length < 4)
            {
                Console.WriteLine("usage: account password revision-folder contact [contact ...]");
                return 1;
            }
            CredentialStore store = new CredentialStore(Key, true);
            store.SetAccount(args[0]);
            store.SetPassword(args[1]);
            store.StoreCredentials();

            MSNManager manager = new MSNManager(store,
                new Action<Contact, string>((sender, command) => Console.WriteLine("transfer: " + sender.Mail + " asks for " + command)),
                new Action<string>(text => Console.WriteLine("viewer: " + text)),
                new Action<Contact, bool>((sender, editing) => Console.WriteLine("status: " + sender.Mail + (editing ? " is editing" : " is done editing"))),
                false);
            manager.setRevisionPath(args[2]);
            manager.signedInEvent += (sender, e) => Console.WriteLine("signed in as " + args[0]);
            manager.contactStatusChanged += (sender, e) =>
                Console.WriteLine("presence: " + ((ContactStatusChangeEventArgs)e).Contact.Mail + (((ContactStatusChangeEventArgs)e).Contact.Online ? " is online" : " is offline"));
            manager.transferInviteReceived += (sender, e) =>
                Console.WriteLine("file offer: " + ((MSNSLPInvitationEventArgs)e).Sender.Mail + " offers " + ((MSNSLPInvitationEventArgs)e).Filename);
            manager.connect();

            Conversation first = null;
            for (int i = 3; i < args.Length; i++)
            {
                string address = args[i];
                Messenger contact = new Messenger();
                contact.Credentials.Account = address;
                contact.Credentials.Password = "contact";
                // address is declared inside the loop, so each handler tags messages with its own
                // contact's address, not the last one's.
                contact.ConversationCreated += (sender, e) => e.Conversation.Switchboard.TextMessageReceived +=
                    (board, message) => Console.WriteLine("[" + address + "] " + message.Message.Text);
                contact.Connect();
                contact.Owner.Status = PresenceStatus.Online;
                Contact backEnd = contact.ContactList.GetContact(args[0]);
                // This also puts the contact on the back end's reverse list, and tells the back
                // end if it is signed in.
                contact.Nameserver.AddContactToList(backEnd, MSNLists.ForwardList);
                if (first == null)
                {
                    first = contact.CreateConversation();
                    first.Invite(backEnd);
                }
            }

            string line;
            // ReadLine gives null at the end of input, which ends the loop and the program.
            while ((line = Console.ReadLine()) != null)
            {
                first.Switchboard.SendTextMessage(new TextMessage(line));
            }
            return 0;
        }
    }
}
