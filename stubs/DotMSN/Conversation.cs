// Stand-in for the DotMSN library and the MSN messenger service: conversations between the messengers
// of this process. A session is the list of its participants' switchboards.
using System;
using System.Collections;
using System.Collections.Generic;
using XihSolutions.DotMSN.Core;
using XihSolutions.DotMSN.DataTransfer;

namespace XihSolutions.DotMSN
{
    public class TextMessage
    {
        public TextMessage(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    public class Conversation
    {
        internal Conversation(Messenger messenger)
        {
            Messenger = messenger;
            Switchboard = new Switchboard(messenger);
        }

        public Messenger Messenger { get; }
        public Switchboard Switchboard { get; }
        public SocketMessageProcessor SwitchboardProcessor => Switchboard.Processor;

        public void Invite(Contact contact)
        {
            Switchboard.Invite(contact);
        }
    }

    public class Switchboard
    {
        private readonly Messenger messenger;
        private List<Switchboard> session;
        internal readonly SocketMessageProcessor Processor = new SocketMessageProcessor();
        /// <summary>Every participant this switchboard had, so that it can invite them back.</summary>
        internal readonly List<Contact> Had = new List<Contact>();

        internal Switchboard(Messenger messenger)
        {
            this.messenger = messenger;
            session = new List<Switchboard> { this };
        }

        /// <summary>The other participants by address, never the owner.</summary>
        public Hashtable Contacts { get; } = new Hashtable();
        public bool IsSessionEstablished => Processor.Connected;

        public event TextMessageReceivedEventHandler TextMessageReceived;
        public event ContactChangedEventHandler ContactLeft;
        public event EventHandler SessionClosed;

        /// <summary>Joins the contact's signed-in messenger, if any, to this session.</summary>
        internal void Invite(Contact contact)
        {
            contact.Messenger?.Open(this);
        }

        internal void Join(Switchboard inviter)
        {
            session = inviter.session;
            foreach (Switchboard other in session)
            {
                other.Add(messenger.Owner);
                Add(other.messenger.Owner);
            }
            session.Add(this);
            foreach (Switchboard participant in session)
                participant.Processor.Connect();
        }

        private void Add(Contact contact)
        {
            Contacts[contact.Mail] = contact;
            if (!Had.Contains(contact))
                Had.Add(contact);
        }

        public void SendTextMessage(TextMessage message)
        {
            foreach (Switchboard other in session.ToArray())
            {
                if (other != this)
                    other.TextMessageReceived?.Invoke(other, new TextMessageEventArgs(messenger.Owner, message));
            }
        }

        /// <summary>
        /// Leaves the session: the others drop this owner and tell of it, and one left alone
        /// closes.
        /// </summary>
        public void Leave()
        {
            session.Remove(this);
            foreach (Switchboard other in session)
            {
                other.Contacts.Remove(messenger.Owner.Mail);
                other.ContactLeft?.Invoke(other, new ContactEventArgs(messenger.Owner));
                if (other.Contacts.Count == 0)
                {
                    other.Processor.Connected = false;
                    other.SessionClosed?.Invoke(other, EventArgs.Empty);
                }
            }
            session = new List<Switchboard> { this };
            Contacts.Clear();
            Processor.Connected = false;
        }

        /// <summary>Offers a file to the other participants' messengers.</summary>
        public void OfferFile(string filename)
        {
            foreach (Switchboard other in session.ToArray())
            {
                if (other != this)
                    other.messenger.OnTransferInvitation(new MSNSLPInvitationEventArgs(messenger.Owner, filename));
            }
        }
    }
}
