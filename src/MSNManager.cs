/*
 * Wraps a DotMSN Messenger so the app can sign in, accept contacts and exchange messages with
 * every online contact. The constructor loads credentials from a CredentialStore, subscribes to
 * nameserver and conversation events, and opens a shared metadata file; connect() then starts the
 * session. On sign-in the owner goes online and reverse-list contacts are added to the allowed and
 * forward lists. Each conversation gets a ConversationHandler on its own background thread, kept
 * in a dictionary keyed by contact mail. broadcastMessage opens missing conversations and sends
 * text to every handler except an optional excluded account.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using XihSolutions.DotMSN;
using System.Windows.Forms;
using System.Threading;
using System.IO;

namespace ObriTro
{
    /// <summary>
    /// Has the same shape as the private two-argument broadcastMessage, which is handed to each
    /// ConversationHandler through this delegate so a handler can broadcast while excluding a
    /// contact.
    /// </summary>
    public delegate void sendMessageDelegate(string message, String excludedContact);

    public class MSNManager
    {
        private Messenger messenger;
        public event EventHandler transferInviteReceived;
        public event EventHandler contactStatusChanged;
        public event EventHandler signedInEvent;
        private CredentialStore store;
        /// <summary>
        /// Stored as untyped Delegates and passed unchanged to every ConversationHandler this class
        /// creates.
        /// </summary>
        private Delegate transferDelegate;
        private Delegate updateViewerDelegate;
        private Delegate statusDelegate;
        private string revisionPath;
        private FileStream metaData;
        /// <summary>
        /// Incremented with Interlocked once for each handler thread started and only printed to
        /// the console.
        /// </summary>
        private int threadCount;
        /// <summary>
        /// Keyed by contact mail. When a switchboard holds several contacts, every one of their
        /// addresses points to the same handler, so that handler appears once per key in Values.
        /// </summary>
        private ConcurrentDictionary<String, ConversationHandler> conversations;
        private bool signedIn;
        private bool fullVersion;
        
        public static string CLIENT_CODE = "YOUR_CLIENT_CODE";

        public MSNManager(CredentialStore store, Delegate transferDelegate, Delegate updateViewerDelegate, Delegate statusDelegate, bool fullVersion)
        {
            this.messenger = new Messenger();
            this.store = store;
            this.transferDelegate = transferDelegate;
            this.updateViewerDelegate = updateViewerDelegate;
            this.statusDelegate = statusDelegate;
            this.fullVersion = fullVersion;
            // Credentials are set here, before connect() is called.
            refreshCredentials();
            ((XihSolutions.DotMSN.Core.SocketMessageProcessor)this.messenger.NameserverProcessor).ConnectionEstablished += new EventHandler(NameserverProcessor_ConnectionEstablished);
            this.messenger.Nameserver.SignedIn += new EventHandler(Nameserver_SignedIn);
            this.messenger.ConversationCreated+=new ConversationCreatedEventHandler(messenger_ConversationCreated);
            ((XihSolutions.DotMSN.Core.SocketMessageProcessor)this.messenger.NameserverProcessor).ConnectingException += new XihSolutions.DotMSN.Core.ProcessorExceptionEventHandler(NameserverProcessor_ConnectingException);
            ((XihSolutions.DotMSN.Core.SocketMessageProcessor)this.messenger.NameserverProcessor).ConnectionException += new XihSolutions.DotMSN.Core.ProcessorExceptionEventHandler(NameserverProcessor_ConnectionException);
            this.messenger.Nameserver.ServerErrorReceived += new XihSolutions.DotMSN.Core.ErrorReceivedEventHandler(Nameserver_ServerErrorReceived);
            this.messenger.Nameserver.AuthenticationError += new XihSolutions.DotMSN.Core.HandlerExceptionEventHandler(Nameserver_AuthenticationError);
            this.messenger.Nameserver.ContactRemoved += new ListMutatedAddedEventHandler(Nameserver_ContactRemoved);
            this.messenger.TransferInvitationReceived += new XihSolutions.DotMSN.DataTransfer.MSNSLPInvitationReceivedEventHandler(messenger_TransferInvitationReceived);
            this.messenger.Nameserver.ContactAdded += new ListMutatedAddedEventHandler(Nameserver_ContactAdded);
            this.messenger.Nameserver.SynchronizationCompleted += new EventHandler(Nameserver_SynchronizationCompleted);
            this.messenger.Nameserver.ContactStatusChanged += new ContactStatusChangedEventHandler(Nameserver_ContactStatusChanged);            
            this.conversations = new ConcurrentDictionary<String, ConversationHandler>();
            // The relative path resolves against the current working directory. OpenOrCreate keeps
            // existing content, and seeking to the end makes later writes through this shared
            // stream append.
            this.metaData = new FileStream("metadata.txt", FileMode.OpenOrCreate, FileAccess.ReadWrite);
            this.metaData.Seek(0, SeekOrigin.End);
        }

        public Messenger getMessenger()
        {
            return this.messenger;
        }

        /// <summary>
        /// Reads account and password from the store on every call, so it can be run again after
        /// the stored values change.
        /// </summary>
        public void refreshCredentials()
        {
            this.messenger.Credentials.Account = store.GetAccount();
            this.messenger.Credentials.Password = store.GetPassword();
            this.messenger.Credentials.ClientID = "YOUR_CLIENT_ID";
            this.messenger.Credentials.ClientCode = MSNManager.CLIENT_CODE;
        }

        public bool getSignedIn()
        {
            return signedIn;
        }

        public void setRevisionPath(string path)
        {
            this.revisionPath = path;
        }

        public FileStream getMetaData()
        {
            return this.metaData;
        }

        private void Nameserver_SynchronizationCompleted(object sender, EventArgs e)
        { }

        private void Nameserver_ContactStatusChanged(object sender, ContactStatusChangeEventArgs e)
        {
            if (this.contactStatusChanged != null)
            {
                this.contactStatusChanged(sender, e);
            }
        }


        private void NameserverProcessor_ConnectionEstablished(object sender, EventArgs e)
        {
            Console.WriteLine("Established");
        }

        /// <summary>
        /// Only reverse-list additions are acted on; changes to other lists are just logged.
        /// </summary>
        private void Nameserver_ContactAdded(object sender, ListMutateEventArgs e)
        {
            Console.WriteLine(e.AffectedList.ToString());
            // A contact who added this account is put on the allowed list and the forward list.
            // broadcastMessage iterates the forward list, so such a contact also becomes a
            // broadcast target.
            if (e.AffectedList == MSNLists.ReverseList)
            {
                this.messenger.Nameserver.AddContactToList(e.Contact, MSNLists.AllowedList);
                this.messenger.Nameserver.AddContactToList(e.Contact, MSNLists.ForwardList);
            }
        }

        private void messenger_TransferInvitationReceived(object sender, XihSolutions.DotMSN.DataTransfer.MSNSLPInvitationEventArgs e)
        {
            Console.WriteLine("Invite Received");
            if (this.transferInviteReceived != null)
            {
                this.transferInviteReceived(sender, e);
            }
        }

        private void Nameserver_ContactRemoved(object sender, ListMutateEventArgs e)
        {
            Console.WriteLine("Contact removed");
        }

        private void Nameserver_AuthenticationError(object sender, ExceptionEventArgs e)
        {
            Console.WriteLine(e.Exception.Message);
        }

        private void Nameserver_ServerErrorReceived(object sender, MSNErrorEventArgs e)
        {
            Console.WriteLine(e.MSNError.ToString());
        }

        private void NameserverProcessor_ConnectionException(object sender, ExceptionEventArgs e)
        {
            Console.WriteLine(e.Exception.Message);
        }

        private void NameserverProcessor_ConnectingException(object sender, ExceptionEventArgs e)
        {
            Console.WriteLine(e.Exception.Message);
        }

        /// <summary>
        /// Only conversations whose Initiator is null get a handler here; others are ignored.
        /// </summary>
        private void messenger_ConversationCreated(object sender, ConversationCreatedEventArgs e)
        {            
            if (e.Initiator == null)
            {
                ConversationHandler ch = new ConversationHandler(e.Conversation, transferDelegate, updateViewerDelegate, new sendMessageDelegate(broadcastMessage), this.statusDelegate, this.metaData, this.revisionPath, fullVersion);
                // Switchboard.Contacts is enumerated as DictionaryEntry pairs whose values are
                // Contacts. Each contact's mail is mapped to the one handler, replacing any
                // earlier handler for that address.
                foreach (DictionaryEntry entry in e.Conversation.Switchboard.Contacts)
                {
                    Contact c = (Contact)entry.Value;
                    this.conversations[c.Mail] = ch;
                }
                Thread conversationThread = new Thread(ch.run);
                conversationThread.Start();
                // As background threads, handlers do not keep the process alive once foreground
                // threads end.
                conversationThread.IsBackground = true;
                Interlocked.Increment(ref this.threadCount);
                Console.WriteLine("Thread Count: " + this.threadCount);
            }
        }

        private void Nameserver_SignedIn(object sender, EventArgs e)
        {
            // Status is set and the contact list synchronized before signedIn is raised to
            // listeners.
            this.messenger.Owner.Status = PresenceStatus.Online;
            Console.WriteLine("Signed in!");
            this.messenger.Nameserver.SynchronizeContactList();
            this.signedIn = true;
            // Repeats the reverse-to-allowed/forward promotion for contacts already on the reverse
            // list at sign-in.
            foreach (Contact c in this.messenger.ContactList.Reverse)
            {
                this.messenger.Nameserver.AddContactToList(c, MSNLists.AllowedList);
                this.messenger.Nameserver.AddContactToList(c, MSNLists.ForwardList);
            }
            if (this.signedInEvent != null)
            {
                this.signedInEvent(sender, e);
            }
        }

        /// <summary>
        /// Passing null as the excluded contact sends to every handler.
        /// </summary>
        public void broadcastMessage(String message)
        {
            broadcastMessage(message, null);
        }

        private void broadcastMessage(String message, String excludedContact)
        {
            try
            {
                foreach (Contact c in this.messenger.ContactList.Forward)
                {
                    // Only online forward-list contacts without an existing handler get a new
                    // conversation.
                    if (c.Online && !this.conversations.ContainsKey(c.Mail))
                    {
                        Conversation con = messenger.CreateConversation();
                        con.Invite(c);
                        // Polls every 50 ms until the switchboard session is established, blocking
                        // the calling thread the whole time.
                        while (!con.Switchboard.IsSessionEstablished)
                        {
                            Thread.Sleep(50);
                            Console.WriteLine("Sleeping");
                        }
                        ConversationHandler ch = new ConversationHandler(con, transferDelegate, updateViewerDelegate, new sendMessageDelegate(broadcastMessage), this.statusDelegate, this.metaData, this.revisionPath, fullVersion);
                        this.conversations[c.Mail] = ch;
                        Thread conversationThread = new Thread(ch.run);
                        conversationThread.Start();
                        conversationThread.IsBackground = true;
                        Interlocked.Increment(ref this.threadCount);
                        Console.WriteLine("Thread Count: " + this.threadCount);
                    }
                }
                // Waits one second before sending, even when no new conversation was opened.
                Thread.Sleep(1000);
                foreach (ConversationHandler c in this.conversations.Values)
                {
                    // With no exclusion every handler sends. Otherwise the comparison is an
                    // ordinal, case-sensitive String.Equals: excluding "a@x" skips a handler whose
                    // remoteAccount is "a@x" but not one whose remoteAccount is "A@x".
                    if (excludedContact == null)
                    {
                        c.sendMessage(message);
                    }
                    else
                    {
                        Console.WriteLine(c.remoteAccount);
                        if (!(c.remoteAccount.Equals(excludedContact)))
                        {
                            c.sendMessage(message);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }


        /// <summary>
        /// Only starts the connection. Sign-in, contact promotion and the signedInEvent follow
        /// asynchronously through Nameserver_SignedIn.
        /// </summary>
        public void connect()
        {
            this.messenger.Connect();
        }
    }
}
