// Stand-in for Exchange's transport service, the host that loads the agent (no registry serves
// its assemblies): only the members that src/ calls, plus RaiseSubmittedMessage, with which the
// host's code (the example, the tests) raises OnSubmittedMessage as the transport service does.
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using Microsoft.Exchange.Data.Transport.Email;

namespace Microsoft.Exchange.Data.Transport
{
    public struct RoutingAddress
    {
        private readonly string address;

        public RoutingAddress(string address)
        {
            this.address = address;
        }

        public override string ToString()
        {
            return address;
        }
    }

    public class MailItem
    {
        public RoutingAddress FromAddress { get; set; }
        public EmailMessage Message { get; set; }
        public List<RoutingAddress> Recipients { get; } = new List<RoutingAddress>();
    }

    public enum RecipientType { User }

    public class AddressBookEntry
    {
        public RecipientType RecipientType { get; } = RecipientType.User;
    }

    /// <summary>
    /// The server's address book, loaded once when the server starts from the directory that
    /// DIRECTORY_LDIF names: it finds an address that some entry holds as its mail.
    /// </summary>
    public class AddressBook
    {
        private readonly HashSet<string> mails = new HashSet<string>(
            DirectorySearcher.Entries().SelectMany(entry => entry.Properties["mail"]), StringComparer.OrdinalIgnoreCase);

        public AddressBookEntry Find(RoutingAddress address)
        {
            return mails.Contains(address.ToString()) ? new AddressBookEntry() : null;
        }
    }

    public class SmtpServer
    {
        public AddressBook AddressBook { get; } = new AddressBook();
    }
}

namespace Microsoft.Exchange.Data.Transport.Email
{
    public class EmailMessage
    {
        public bool IsInterpersonalMessage { get; set; }
        public string Subject { get; set; }
    }
}

namespace Microsoft.Exchange.Data.Transport.Routing
{
    public class SubmittedMessageEventSource
    {
    }

    public class QueuedMessageEventArgs : EventArgs
    {
        public QueuedMessageEventArgs(MailItem mailItem)
        {
            MailItem = mailItem;
        }

        public MailItem MailItem { get; }
    }

    public delegate void SubmittedMessageEventHandler(SubmittedMessageEventSource source, QueuedMessageEventArgs e);

    public abstract class RoutingAgent
    {
        public event SubmittedMessageEventHandler OnSubmittedMessage;

        public void RaiseSubmittedMessage(MailItem mailItem)
        {
            OnSubmittedMessage?.Invoke(new SubmittedMessageEventSource(), new QueuedMessageEventArgs(mailItem));
        }
    }

    public abstract class RoutingAgentFactory
    {
        public abstract RoutingAgent CreateAgent(SmtpServer server);
    }
}
