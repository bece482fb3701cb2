// Stand-in for Exchange 2007's transport (Microsoft.Exchange.Data.Transport, .Smtp, .Routing, .Email and
// Microsoft.Exchange.Data.Mime), the host that loads the agents and can't run here. A MailItem keeps its MIME
// content in a MimeKit message, so that its Message and its MIME streams stay in step. What a host needs to
// raise the events (the agents' event fields) and to read the outcome is public.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport.Email;

namespace Microsoft.Exchange.Data.Transport
{
    /// <summary>
    /// Empty in this stub, whereas Exchange's SmtpServer gives agents members such as its address
    /// book and accepted domains.
    /// </summary>
    public class SmtpServer
    {
    }

    [Flags]
    public enum DsnTypeRequested
    {
        Default = 0,
        Success = 1,
        Failure = 2,
        Delay = 4,
        Never = 8
    }

    public struct RoutingAddress
    {
        readonly string address;

        public RoutingAddress(string address)
        {
            this.address = address;
        }

        public string LocalPart
        {
            get { return address.Substring(0, address.LastIndexOf('@')); }
        }

        public string DomainPart
        {
            get { return address.Substring(address.LastIndexOf('@') + 1); }
        }

        public override string ToString()
        {
            return address;
        }
    }

    public class EnvelopeRecipient
    {
        public RoutingAddress Address;
        public DsnTypeRequested RequestedReports;
    }

    public class EnvelopeRecipientCollection : IEnumerable<EnvelopeRecipient>
    {
        readonly List<EnvelopeRecipient> recipients = new List<EnvelopeRecipient>();

        public int Count
        {
            get { return recipients.Count; }
        }

        public EnvelopeRecipient this[int index]
        {
            get { return recipients[index]; }
        }

        public void Add(RoutingAddress address)
        {
            recipients.Add(new EnvelopeRecipient { Address = address });
        }

        public bool Remove(RoutingAddress address)
        {
            return recipients.RemoveAll(r => r.Address.Equals(address)) > 0;
        }

        public bool Contains(RoutingAddress address)
        {
            return recipients.Any(r => r.Address.Equals(address));
        }

        public IEnumerator<EnvelopeRecipient> GetEnumerator()
        {
            return recipients.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class MailItem
    {
        internal MimeKit.MimeMessage mime;

        public MailItem(Stream content)
        {
            mime = MimeKit.MimeMessage.Load(content);
        }

        public readonly EnvelopeRecipientCollection Recipients = new EnvelopeRecipientCollection();
        public RoutingAddress FromAddress;

        public EmailMessage Message
        {
            get { return new EmailMessage { RootPart = new MimePart(mime.Headers) }; }
        }

        public long MimeStreamLength
        {
            get { return GetMimeReadStream().Length; }
        }

        public Stream GetMimeReadStream()
        {
            MemoryStream stream = new MemoryStream();
            mime.WriteTo(new MimeKit.FormatOptions { NewLineFormat = MimeKit.NewLineFormat.Dos }, stream);
            stream.Position = 0;
            return stream;
        }

        // What is written becomes the message when the stream is closed.
        public Stream GetMimeWriteStream()
        {
            return new MimeWriteStream(this);
        }

        class MimeWriteStream : MemoryStream
        {
            MailItem item;

            public MimeWriteStream(MailItem item)
            {
                this.item = item;
            }

            protected override void Dispose(bool disposing)
            {
                if (item != null)
                {
                    item.mime = MimeKit.MimeMessage.Load(new MemoryStream(ToArray()));
                    item = null;
                }
                base.Dispose(disposing);
            }
        }
    }

    public class AgentAsyncContext
    {
        readonly ManualResetEvent completed = new ManualResetEvent(false);

        /// <summary>
        /// Only sets the event that WaitForCompletion waits on. In Exchange, Complete hands the
        /// paused message back to the transport.
        /// </summary>
        public void Complete()
        {
            completed.Set();
        }

        public bool WaitForCompletion(int milliseconds)
        {
            return completed.WaitOne(milliseconds);
        }
    }

    public class QueuedMessageEventSource
    {
        public bool Deleted;

        /// <summary>
        /// Only records the call. In Exchange, Delete removes the message from the transport
        /// pipeline.
        /// </summary>
        public void Delete()
        {
            Deleted = true;
        }
    }

    public class QueuedMessageEventArgs
    {
        public QueuedMessageEventArgs(MailItem mailItem)
        {
            MailItem = mailItem;
        }

        public MailItem MailItem { get; private set; }
    }
}

namespace Microsoft.Exchange.Data.Transport.Smtp
{
    public struct SmtpResponse
    {
        public string StatusCode;
        public string EnhancedStatusCode;
        public string StatusText;

        // "550 5.7.1 text": a reply code, an optional enhanced status code, then the text
        public static bool TryParse(string text, out SmtpResponse response)
        {
            Match m = Regex.Match(text ?? "", @"^([2-5][0-9][0-9])(?: ([2-5]\.[0-9]{1,3}\.[0-9]{1,3}))?(?: (.*))?$");
            response = new SmtpResponse { StatusCode = m.Groups[1].Value, EnhancedStatusCode = m.Groups[2].Value, StatusText = m.Groups[3].Value };
            return m.Success;
        }

        public override string ToString()
        {
            return string.Join(" ", new[] { StatusCode, EnhancedStatusCode, StatusText }.Where(s => s.Length > 0));
        }
    }

    public class SmtpSession
    {
        public IPEndPoint RemoteEndPoint;
    }

    public class ReceiveEventSource
    {
        /// <summary>
        /// RejectCommand and RejectMessage only store the response here, and Disconnect only sets
        /// Disconnected. In Exchange these send the reply to the client or end the SMTP session.
        /// </summary>
        public SmtpResponse? Rejected;
        public bool Disconnected;

        public void Disconnect()
        {
            Disconnected = true;
        }
    }

    public class ReceiveCommandEventSource : ReceiveEventSource
    {
        public void RejectCommand(SmtpResponse response)
        {
            Rejected = response;
        }
    }

    public class ReceiveMessageEventSource : ReceiveEventSource
    {
        public void RejectMessage(SmtpResponse response)
        {
            Rejected = response;
        }
    }

    public class DisconnectEventSource : ReceiveEventSource
    {
    }

    public class ReceiveEventArgs
    {
        public SmtpSession SmtpSession;
    }

    public class HeloCommandEventArgs : ReceiveEventArgs
    {
        public string Domain;
    }

    public class EhloCommandEventArgs : HeloCommandEventArgs
    {
    }

    public class MailCommandEventArgs : ReceiveEventArgs
    {
        public RoutingAddress FromAddress;
    }

    public class RcptCommandEventArgs : ReceiveEventArgs
    {
        public RoutingAddress RecipientAddress;
    }

    public class DataCommandEventArgs : ReceiveEventArgs
    {
        public MailItem MailItem;
    }

    public class EndOfDataEventArgs : DataCommandEventArgs
    {
    }

    public class DisconnectEventArgs : ReceiveEventArgs
    {
    }

    public delegate void HeloCommandEventHandler(ReceiveCommandEventSource source, HeloCommandEventArgs e);
    public delegate void EhloCommandEventHandler(ReceiveCommandEventSource source, EhloCommandEventArgs e);
    public delegate void MailCommandEventHandler(ReceiveCommandEventSource source, MailCommandEventArgs e);
    public delegate void RcptCommandEventHandler(ReceiveCommandEventSource source, RcptCommandEventArgs e);
    public delegate void DataCommandEventHandler(ReceiveCommandEventSource source, DataCommandEventArgs e);
    public delegate void EndOfDataEventHandler(ReceiveMessageEventSource source, EndOfDataEventArgs e);
    public delegate void DisconnectEventHandler(DisconnectEventSource source, DisconnectEventArgs e);

    // The events are fields so that the host can raise them.
    public abstract class SmtpReceiveAgent
    {
        public HeloCommandEventHandler OnHeloCommand;
        public EhloCommandEventHandler OnEhloCommand;
        public MailCommandEventHandler OnMailCommand;
        public RcptCommandEventHandler OnRcptCommand;
        public DataCommandEventHandler OnDataCommand;
        public EndOfDataEventHandler OnEndOfData;
        public DisconnectEventHandler OnDisconnect;
    }

    public abstract class SmtpReceiveAgentFactory
    {
        public abstract SmtpReceiveAgent CreateAgent(SmtpServer server);
    }
}

namespace Microsoft.Exchange.Data.Transport.Routing
{
    public class SubmittedMessageEventSource : QueuedMessageEventSource
    {
    }

    public class RoutedMessageEventSource : QueuedMessageEventSource
    {
    }

    public delegate void SubmittedMessageEventHandler(SubmittedMessageEventSource source, QueuedMessageEventArgs e);
    public delegate void RoutedMessageEventHandler(RoutedMessageEventSource source, QueuedMessageEventArgs e);

    // The events are fields so that the host can raise them; AsyncContext is the last one handed out.
    public abstract class RoutingAgent
    {
        public SubmittedMessageEventHandler OnSubmittedMessage;
        public RoutedMessageEventHandler OnRoutedMessage;
        public AgentAsyncContext AsyncContext;

        /// <summary>
        /// Only creates a context and keeps it in AsyncContext. In Exchange, taking the context
        /// also pauses the event until Complete is called.
        /// </summary>
        protected AgentAsyncContext GetAgentAsyncContext()
        {
            AsyncContext = new AgentAsyncContext();
            return AsyncContext;
        }
    }

    public abstract class RoutingAgentFactory
    {
        public abstract RoutingAgent CreateAgent(SmtpServer server);
    }
}

namespace Microsoft.Exchange.Data.Transport.Email
{
    public class EmailMessage
    {
        public MimePart RootPart;
    }
}

namespace Microsoft.Exchange.Data.Mime
{
    public class MimePart
    {
        public MimePart(MimeKit.HeaderList headers)
        {
            Headers = new HeaderList(headers);
        }

        public HeaderList Headers { get; private set; }
    }

    public class HeaderList
    {
        readonly MimeKit.HeaderList headers;

        public HeaderList(MimeKit.HeaderList headers)
        {
            this.headers = headers;
        }

        public Header[] FindAll(string name)
        {
            return headers.Where(h => string.Equals(h.Field, name, StringComparison.OrdinalIgnoreCase)).Select(h => new TextHeader(h.Field, h.Value)).ToArray();
        }

        public void RemoveAll(string name)
        {
            headers.RemoveAll(name);
        }

        public void AppendChild(Header header)
        {
            headers.Add(header.Name, header.Value);
        }
    }

    public abstract class Header
    {
        protected Header(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public string Value { get; private set; }
    }

    public class TextHeader : Header
    {
        public TextHeader(string name, string value) : base(name, value)
        {
        }
    }
}
