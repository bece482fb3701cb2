using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using ExAdaptorLib;
using FenteTra;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, which these tests need because
    /// they all change the same static ExWrapper and ExchangeServer state.
    /// </summary>
    [Collection("Exchange")]
    public class AgentTests : IDisposable
    {
        /// <summary>
        /// The base message, with no X-ExProperty header. Several tests compare results with
        /// Text(Mail(Eml)), which is this message as the transport serializes it.
        /// </summary>
        const string Eml = "From: a@example.com\r\nTo: b@example.com\r\nSubject: hi\r\n\r\nbody\r\n";
        static readonly SmtpSession Session = new SmtpSession { RemoteEndPoint = new IPEndPoint(IPAddress.Loopback, 40025) };

        public AgentTests()
        {
            Machine.Set("ReplayPath", "");
            // xUnit calls Dispose only after a test, so calling it here also clears any engine or
            // disabled flag that a previous test left.
            Dispose();
        }

        public void Dispose()
        {
            ExWrapper.Engine = null;
            ExWrapper.EngineEnabled = true;
        }

        static MailItem Mail(string eml, params string[] recipients)
        {
            MailItem item = new MailItem(new MemoryStream(Encoding.ASCII.GetBytes(eml))) { FromAddress = new RoutingAddress("a@example.com") };
            foreach (string r in recipients)
            {
                item.Recipients.Add(new RoutingAddress(r));
            }
            return item;
        }

        static string Text(MailItem item)
        {
            // Reads the whole message as GetMimeReadStream serializes it, with CRLF line ends, so
            // two items compare equal when their headers and body match.
            return new StreamReader(item.GetMimeReadStream()).ReadToEnd();
        }

        static string[] Properties(MailItem item)
        {
            // Returns the values of every X-ExProperty header, the form in which the tests expect
            // the engine's custom properties on the message. An empty array means there are none.
            return item.Message.RootPart.Headers.FindAll("X-ExProperty").Select(h => h.Value).ToArray();
        }

        static RoutingAgent Route(bool submitted, MailItem item, QueuedMessageEventSource source)
        {
            // A new agent for each call, so AsyncContext belongs to this one event alone.
            RoutingAgent agent = new MelmetoRoutingAgentFactory().CreateAgent(new SmtpServer());
            if (submitted)
            {
                agent.OnSubmittedMessage((SubmittedMessageEventSource)source, new QueuedMessageEventArgs(item));
            }
            else
            {
                agent.OnRoutedMessage((RoutedMessageEventSource)source, new QueuedMessageEventArgs(item));
            }
            Assert.True(agent.AsyncContext.WaitForCompletion(10000));
            return agent;
        }

        [Fact]
        public void SmtpCommandsReachTheEngineWhichRejectsOrDisconnects()
        {
            SmtpReceiveAgent agent = new MelmetoSmtpAgentFactory().CreateAgent(new SmtpServer());
            List<string> seen = new List<string>();
            ExWrapper.Engine = w =>
            {
                string command = w.Data["Command"];
                seen.Add(command + "|" + w.SessionData[(int)tagSMTP_ISESSION_DATATYPE.SMTP_ISESSION_REMOTEIPV4ADDRESS] + "|" + w.EnvelopeRecipients);
                // The engine answers with a 550 rejection for bad@, with text that has no reply
                // code for the bdat command, and with null otherwise. Null makes
                // EndProtocolConversation return 0, so no reply is given.
                w.ProtocolResponse = command.Contains("bad@") ? "550 5.1.1 User unknown" : command.StartsWith("bdat") ? "no reply code" : null;
            };
            ReceiveCommandEventSource ehlo = new ReceiveCommandEventSource(), rcpt = new ReceiveCommandEventSource(), bad = new ReceiveCommandEventSource(), data = new ReceiveCommandEventSource();
            agent.OnEhloCommand(ehlo, new EhloCommandEventArgs { SmtpSession = Session, Domain = "client.example" });
            agent.OnMailCommand(new ReceiveCommandEventSource(), new MailCommandEventArgs { SmtpSession = Session, FromAddress = new RoutingAddress("a@example.com") });
            agent.OnRcptCommand(rcpt, new RcptCommandEventArgs { SmtpSession = Session, RecipientAddress = new RoutingAddress("b@example.com") });
            agent.OnRcptCommand(bad, new RcptCommandEventArgs { SmtpSession = Session, RecipientAddress = new RoutingAddress("bad@example.com") });
            agent.OnDataCommand(data, new DataCommandEventArgs { SmtpSession = Session, MailItem = Mail(Eml) });
            agent.OnMailCommand(new ReceiveCommandEventSource(), new MailCommandEventArgs { SmtpSession = Session, FromAddress = new RoutingAddress("c@example.com") });
            agent.OnDisconnect(new DisconnectEventSource(), new DisconnectEventArgs { SmtpSession = Session });

            Assert.Equal(new[]
            {
                "ehlo client.example|127.0.0.1|",
                "mail FROM:<a@example.com>|127.0.0.1|",
                "rcpt TO:<b@example.com>|127.0.0.1|b@example.com",
                "rcpt TO:<bad@example.com>|127.0.0.1|b@example.com;bad@example.com",
                "bdat " + Mail(Eml).MimeStreamLength + "|127.0.0.1|b@example.com;bad@example.com",
                "mail FROM:<c@example.com>|127.0.0.1|",
                "quit |127.0.0.1|",
            }, seen);
            Assert.Null(ehlo.Rejected);
            Assert.Null(rcpt.Rejected);
            // The parsed response prints back as its reply code, enhanced code and text, joined by
            // spaces.
            Assert.Equal("550 5.1.1 User unknown", bad.Rejected.ToString());
            Assert.False(bad.Disconnected);
            // "no reply code" fails SmtpResponse.TryParse, and for such an answer the test expects
            // Disconnect rather than a rejection.
            Assert.True(data.Disconnected);
        }

        [Fact]
        public void EndOfDataHandsOnTheMessageAndAddsTheEnginesPropertiesAsHeaders()
        {
            SmtpReceiveAgent agent = new MelmetoSmtpAgentFactory().CreateAgent(new SmtpServer());
            MailItem item = Mail(Eml, "b@example.com");
            string content = null, envelope = null;
            ExWrapper.Engine = w =>
            {
                // Content as the engine finds it at Execute, which the test expects to be the
                // message as the transport serializes it.
                content = Encoding.ASCII.GetString(w.Content.ToArray());
                envelope = w.EnvelopeSender + ">" + w.EnvelopeRecipients;
                w.CustomProps.Add("score=5");
            };
            ReceiveMessageEventSource source = new ReceiveMessageEventSource();
            agent.OnEndOfData(source, new EndOfDataEventArgs { SmtpSession = Session, MailItem = item });

            Assert.Equal(Text(Mail(Eml)), content);
            // The envelope should arrive as FromAddress plus the one recipient. The '>' only
            // separates the two in this record.
            Assert.Equal("a@example.com>b@example.com", envelope);
            // The engine's one property is expected back as a single X-ExProperty header with the
            // value score=5.
            Assert.Equal(new[] { "score=5" }, Properties(item));
            Assert.Null(source.Rejected);
        }

        [Fact]
        public void TheEnginesRejectionAtEndOfDataRejectsTheMessage()
        {
            SmtpReceiveAgent agent = new MelmetoSmtpAgentFactory().CreateAgent(new SmtpServer());
            MailItem item = Mail(Eml, "b@example.com");
            ExWrapper.Engine = w => { w.ProtocolResponse = "554 5.7.1 Spam"; w.CustomProps.Add("score=99"); };
            ReceiveMessageEventSource source = new ReceiveMessageEventSource();
            agent.OnEndOfData(source, new EndOfDataEventArgs { SmtpSession = Session, MailItem = item });

            Assert.Equal("554 5.7.1 Spam", source.Rejected.ToString());
            // When the engine rejects the message, its custom property is expected not to be
            // written to it.
            Assert.Empty(Properties(item));
        }

        [Fact]
        public void SubmittedMessageTakesTheEnginesContentPropertiesAndEnvelope()
        {
            // The existing X-ExProperty header should reach the engine as a custom property. The
            // first recipient asks for failure reports only.
            MailItem item = Mail("X-ExProperty: seen=1\r\n" + Eml, "b@example.com", "c@example.com");
            item.Recipients[0].RequestedReports = DsnTypeRequested.Failure;
            string[] handed = null;
            string content = null;
            ExWrapper.Engine = w =>
            {
                handed = w.CustomProps.ToArray();
                content = Encoding.ASCII.GetString(w.Content.ToArray());
                // Dirty and EnvelopeDirty flag the new content and the new envelope as changed by
                // the engine.
                w.Content = new MemoryStream(Encoding.ASCII.GetBytes(Eml.Replace("body", "checked body")));
                w.Dirty = true;
                w.CustomProps.Add("score=5");
                w.EnvelopeSender = "x@example.com";
                // The recipients are comma-separated with a space. The expected list drops the
                // space and keeps the capital B.
                w.EnvelopeRecipients = "B@example.com, d@example.com";
                w.EnvelopeDirty = true;
            };
            SubmittedMessageEventSource source = new SubmittedMessageEventSource();
            Route(true, item, source);

            Assert.Equal(new[] { "seen=1" }, handed);
            // The content handed to the engine lacks the X-ExProperty header, so it equals the
            // plain Eml.
            Assert.Equal(Text(Mail(Eml)), content);
            Assert.Contains("checked body", Text(item));
            Assert.Equal(new[] { "seen=1", "score=5" }, Properties(item));
            Assert.Equal(new[] { "B@example.com", "d@example.com" }, item.Recipients.Select(r => r.Address.ToString()));
            Assert.Equal(DsnTypeRequested.Failure, item.Recipients[0].RequestedReports);
            Assert.Equal("x@example.com", item.FromAddress.ToString());
            Assert.False(source.Deleted);
        }

        [Fact]
        public void AnAbortDeletesTheMessageAndAFailureStillCompletes()
        {
            // An abort is expected to delete the message for both the submitted and the routed
            // event.
            ExWrapper.Engine = w => w.Aborted = true;
            SubmittedMessageEventSource submitted = new SubmittedMessageEventSource();
            Route(true, Mail(Eml, "b@example.com"), submitted);
            RoutedMessageEventSource routed = new RoutedMessageEventSource();
            Route(false, Mail(Eml, "b@example.com"), routed);
            Assert.True(submitted.Deleted);
            Assert.True(routed.Deleted);

            // An engine that throws must still let the agent complete its async context, which
            // Route asserts, and no exception may reach the test.
            ExWrapper.Engine = w => { throw new InvalidOperationException("engine failed"); };
            Route(true, Mail(Eml, "b@example.com"), new SubmittedMessageEventSource());
        }

        [Fact]
        public void RoutedMessageIsHandedOnAndLosesItsPropertyHeaders()
        {
            MailItem item = Mail("X-ExProperty: seen=1\r\n" + Eml, "b@example.com");
            string[] handed = null;
            ExWrapper.Engine = w =>
            {
                handed = w.CustomProps.ToArray();
                // The engine's new content itself carries an X-ExProperty header with the value
                // new=1.
                w.Content = new MemoryStream(Encoding.ASCII.GetBytes("X-ExProperty: new=1\r\n" + Eml));
                w.Dirty = true;
                w.EnvelopeRecipients = "d@example.com";
                w.EnvelopeDirty = true;
            };
            RoutedMessageEventSource source = new RoutedMessageEventSource();
            Route(false, item, source);

            Assert.Equal(new[] { "seen=1" }, handed);
            // After a routed event, neither the old seen=1 header nor the engine's new=1 header is
            // expected to remain.
            Assert.Empty(Properties(item));
            Assert.Equal(Text(Mail(Eml)), Text(item));
            Assert.Equal(new[] { "b@example.com" }, item.Recipients.Select(r => r.Address.ToString()));
            Assert.False(source.Deleted);
        }

        [Fact]
        public void GeneratedEmailsAreWrittenIntoTheReplayDirectory()
        {
            // A fresh temporary folder for each run, so files from earlier runs are never counted.
            string replay = Path.Combine(Path.GetTempPath(), "Replay-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(replay);
            ExchangeServer.ReplayDirectoryPath = replay;
            // Each Execute yields one generated email from g@ to h@ with the given bytes, so the
            // two events below should write two files.
            ExWrapper.Engine = w => w.Results.Add(Tuple.Create("g@example.com", "h@example.com", Encoding.ASCII.GetBytes("Subject: notice\r\n\r\nnote\r\n")));
            Route(false, Mail(Eml, "b@example.com"), new RoutedMessageEventSource());
            Route(true, Mail(Eml, "b@example.com"), new SubmittedMessageEventSource());

            string[] files = Directory.GetFiles(replay, "*.eml");
            Assert.Equal(2, files.Length);
            string nl = Environment.NewLine;
            // Both files hold the same message, so the check holds whichever file GetFiles lists
            // first. The added header lines end with Environment.NewLine, while the generated text
            // keeps its own CRLF line ends.
            Assert.Equal("X-Sender: g@example.com" + nl + "X-Receiver: h@example.com" + nl + "Received: EMU" + nl + "Subject: notice\r\n\r\nnote\r\n", File.ReadAllText(files[0]));
        }

        [Fact]
        public void ADisabledEngineSubscribesToNoEvent()
        {
            // ExWrapper.Enabled reads this flag, and the test expects the factories then to leave
            // every checked event field null.
            ExWrapper.EngineEnabled = false;
            SmtpReceiveAgent smtp = new MelmetoSmtpAgentFactory().CreateAgent(new SmtpServer());
            RoutingAgent routing = new MelmetoRoutingAgentFactory().CreateAgent(new SmtpServer());
            Assert.Null(smtp.OnHeloCommand);
            Assert.Null(smtp.OnEndOfData);
            Assert.Null(routing.OnSubmittedMessage);
            Assert.Null(routing.OnRoutedMessage);
        }
    }
}
