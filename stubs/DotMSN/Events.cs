// Stand-in for the DotMSN library and the MSN messenger service: the lists, states, event arguments and
// handler types that the back end uses, and the connection state of a processor.
using System;

namespace XihSolutions.DotMSN
{
    public enum MSNLists { ForwardList, AllowedList, ReverseList }

    public enum PresenceStatus { Offline, Online }

    public class ExceptionEventArgs : EventArgs
    {
        public ExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    public class MSNErrorEventArgs : EventArgs
    {
        public int MSNError { get; set; }
    }

    public class ContactEventArgs : EventArgs
    {
        public ContactEventArgs(Contact contact)
        {
            Contact = contact;
        }

        public Contact Contact { get; }
    }

    public class ContactStatusChangeEventArgs : ContactEventArgs
    {
        public ContactStatusChangeEventArgs(Contact contact) : base(contact) { }
    }

    public class ListMutateEventArgs : ContactEventArgs
    {
        public ListMutateEventArgs(Contact contact, MSNLists affectedList) : base(contact)
        {
            AffectedList = affectedList;
        }

        public MSNLists AffectedList { get; }
    }

    public class ConversationCreatedEventArgs : EventArgs
    {
        public ConversationCreatedEventArgs(Conversation conversation, object initiator)
        {
            Conversation = conversation;
            Initiator = initiator;
        }

        public Conversation Conversation { get; }
        public object Initiator { get; }
    }

    public class TextMessageEventArgs : EventArgs
    {
        public TextMessageEventArgs(Contact sender, TextMessage message)
        {
            Sender = sender;
            Message = message;
        }

        public Contact Sender { get; }
        public TextMessage Message { get; }
    }

    public delegate void ListMutatedAddedEventHandler(object sender, ListMutateEventArgs e);
    public delegate void ContactStatusChangedEventHandler(object sender, ContactStatusChangeEventArgs e);
    public delegate void ConversationCreatedEventHandler(object sender, ConversationCreatedEventArgs e);
    public delegate void TextMessageReceivedEventHandler(object sender, TextMessageEventArgs e);
    public delegate void ContactChangedEventHandler(object sender, ContactEventArgs e);
}

namespace XihSolutions.DotMSN.Core
{
    public delegate void ProcessorExceptionEventHandler(object sender, ExceptionEventArgs e);
    public delegate void HandlerExceptionEventHandler(object sender, ExceptionEventArgs e);
    public delegate void ErrorReceivedEventHandler(object sender, MSNErrorEventArgs e);

    public class SocketMessageProcessor
    {
        public bool Connected { get; internal set; }

        public event EventHandler ConnectionEstablished;
        public event ProcessorExceptionEventHandler ConnectingException;
        public event ProcessorExceptionEventHandler ConnectionException;

        internal void Connect()
        {
            Connected = true;
            ConnectionEstablished?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace XihSolutions.DotMSN.DataTransfer
{
    public class MSNSLPInvitationEventArgs : EventArgs
    {
        public MSNSLPInvitationEventArgs(Contact sender, string filename)
        {
            Sender = sender;
            Filename = filename;
        }

        public Contact Sender { get; }
        public string Filename { get; }
    }

    public delegate void MSNSLPInvitationReceivedEventHandler(object sender, MSNSLPInvitationEventArgs e);
}
