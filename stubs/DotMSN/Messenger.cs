// Stand-in for the DotMSN library and the MSN messenger service, which can't be had. The service lives
// in this process: every Messenger in it shares one network of accounts, and every event is raised on
// the caller's thread. Nothing in-process raises ConnectingException, ConnectionException,
// ServerErrorReceived or ContactRemoved: they are only declared.
using System;
using System.Collections.Generic;
using XihSolutions.DotMSN.Core;
using XihSolutions.DotMSN.DataTransfer;

namespace XihSolutions.DotMSN
{
    public class Credentials
    {
        public string Account { get; set; }
        public string Password { get; set; }
        public string ClientID { get; set; }
        public string ClientCode { get; set; }
    }

    /// <summary>
    /// One account of the network, kept across sign-ins with its forward, allowed and reverse lists.
    /// </summary>
    public class Contact
    {
        private static readonly Dictionary<string, Contact> network = new Dictionary<string, Contact>();

        internal readonly Dictionary<MSNLists, List<Contact>> Lists = new Dictionary<MSNLists, List<Contact>>
        {
            { MSNLists.ForwardList, new List<Contact>() },
            { MSNLists.AllowedList, new List<Contact>() },
            { MSNLists.ReverseList, new List<Contact>() }
        };
        /// <summary>The messenger signed in to this account, or null.</summary>
        internal Messenger Messenger;
        private PresenceStatus status;

        private Contact(string mail)
        {
            Mail = mail;
            Name = mail;
        }

        public string Mail { get; }
        public string Name { get; }
        public bool Online => status == PresenceStatus.Online;

        /// <summary>Tells every signed-in messenger that has this account on its forward list.</summary>
        public PresenceStatus Status
        {
            get { return status; }
            set
            {
                status = value;
                foreach (Contact watcher in network.Values)
                {
                    if (watcher.Messenger != null && watcher.Lists[MSNLists.ForwardList].Contains(this))
                        watcher.Messenger.Nameserver.OnContactStatusChanged(this);
                }
            }
        }

        internal static Contact Get(string mail)
        {
            Contact contact;
            if (!network.TryGetValue(mail, out contact))
                network[mail] = contact = new Contact(mail);
            return contact;
        }
    }

    public class ContactList
    {
        private readonly Messenger messenger;

        internal ContactList(Messenger messenger)
        {
            this.messenger = messenger;
        }

        public Contact[] Forward => messenger.Owner.Lists[MSNLists.ForwardList].ToArray();
        public Contact[] Reverse => messenger.Owner.Lists[MSNLists.ReverseList].ToArray();

        /// <summary>The Contact of any address on the network.</summary>
        public Contact GetContact(string mail) => Contact.Get(mail);
    }

    public class Nameserver
    {
        private readonly Messenger messenger;

        public event EventHandler SignedIn;
        public event EventHandler SynchronizationCompleted;
        public event ListMutatedAddedEventHandler ContactAdded;
        public event ListMutatedAddedEventHandler ContactRemoved;
        public event ContactStatusChangedEventHandler ContactStatusChanged;
        public event HandlerExceptionEventHandler AuthenticationError;
        public event ErrorReceivedEventHandler ServerErrorReceived;

        internal Nameserver(Messenger messenger)
        {
            this.messenger = messenger;
        }

        /// <summary>Signs in with any non-empty account and password; the stand-in checks nothing else.</summary>
        internal void SignIn()
        {
            if (string.IsNullOrEmpty(messenger.Credentials.Account) || string.IsNullOrEmpty(messenger.Credentials.Password))
            {
                AuthenticationError?.Invoke(this, new ExceptionEventArgs(new Exception("Authentication failed: account and password are required")));
                return;
            }
            messenger.Owner.Messenger = messenger;
            SignedIn?.Invoke(this, EventArgs.Empty);
        }

        internal void OnContactStatusChanged(Contact contact)
        {
            ContactStatusChanged?.Invoke(this, new ContactStatusChangeEventArgs(contact));
        }

        /// <summary>
        /// Adding to the forward list puts the owner on the contact's reverse list and, when the
        /// contact is signed in, tells it.
        /// </summary>
        public void AddContactToList(Contact contact, MSNLists list)
        {
            Contact owner = messenger.Owner;
            if (owner.Lists[list].Contains(contact))
                return;
            owner.Lists[list].Add(contact);
            if (list != MSNLists.ForwardList)
                return;
            contact.Lists[MSNLists.ReverseList].Add(owner);
            Nameserver other = contact.Messenger?.Nameserver;
            other?.ContactAdded?.Invoke(other, new ListMutateEventArgs(owner, MSNLists.ReverseList));
        }

        public void SynchronizeContactList()
        {
            SynchronizationCompleted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Connects the switchboard again and invites back the participants it had.</summary>
        public void RequestSwitchboard(Switchboard switchboard, object initiator)
        {
            switchboard.Processor.Connect();
            foreach (Contact contact in switchboard.Had.ToArray())
                switchboard.Invite(contact);
        }
    }

    public class Messenger
    {
        public Messenger()
        {
            Nameserver = new Nameserver(this);
            ContactList = new ContactList(this);
        }

        public Credentials Credentials { get; } = new Credentials();
        public Nameserver Nameserver { get; }
        public SocketMessageProcessor NameserverProcessor { get; } = new SocketMessageProcessor();
        public ContactList ContactList { get; }
        public Contact Owner => Contact.Get(Credentials.Account);

        public event ConversationCreatedEventHandler ConversationCreated;
        public event MSNSLPInvitationReceivedEventHandler TransferInvitationReceived;

        public void Connect()
        {
            NameserverProcessor.Connect();
            Nameserver.SignIn();
        }

        public Conversation CreateConversation()
        {
            return Open(null);
        }

        /// <summary>
        /// A conversation of this messenger's own has it as initiator; one it is invited to has
        /// none, and has joined the inviter's session before it is announced.
        /// </summary>
        internal Conversation Open(Switchboard inviter)
        {
            Conversation conversation = new Conversation(this);
            if (inviter != null)
                conversation.Switchboard.Join(inviter);
            ConversationCreated?.Invoke(this, new ConversationCreatedEventArgs(conversation, inviter == null ? this : null));
            return conversation;
        }

        internal void OnTransferInvitation(MSNSLPInvitationEventArgs e)
        {
            TransferInvitationReceived?.Invoke(this, e);
        }
    }
}
