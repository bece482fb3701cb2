/*
 * Attaches an Exchange SMTP receive agent to each session and passes every protocol command to an
 * ExWrapper adaptor obtained from CAgentCounter. The constructor subscribes the handlers for HELO,
 * EHLO, MAIL, RCPT, DATA, end of data and disconnect only when the adaptor reports Enabled. Each
 * handler records a command string and the remote address on the adaptor, sets which parts to
 * marshal, and calls Execute. It then asks EndProtocolConversation whether to reject. If so, the
 * adaptor's response text becomes the SMTP reply, or the session is dropped when that text does
 * not parse. The finalizer hands the adaptor back to the counter.
 */
using System;
using System.Threading;
using System.IO;
using System.Reflection;

using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.Transport.Email;

using ExAdaptorLib;
using ExLogger;

namespace FenteTra
{ 
    /// <summary>
    /// Exchange calls CreateAgent to get a receive agent. The server argument is not passed on,
    /// because the agent needs nothing from it.
    /// </summary>
    public sealed class MelmetoSmtpAgentFactory : SmtpReceiveAgentFactory
    {
        // Create an instance of the MelmetoSmtpAgent class to hook up to receive messages
        public override SmtpReceiveAgent CreateAgent(
            SmtpServer server)
        {
            return new MelmetoSmtpAgent();
        }
    }

    // This agent can participate in SMTP sessions
    public class MelmetoSmtpAgent : SmtpReceiveAgent
    {
        /// <summary>
        /// This counter is shared by every agent in the process and incremented atomically, so each
        /// agent gets a distinct cookie, starting at 1.
        /// </summary>
        static long m_smtpRef = 0;

        // Per Connection data
        long m_Cookie;
        Logger m_Log;
        /// <summary>
        /// One adaptor serves every command of this agent's session, so state set by earlier
        /// commands, such as recipients, is still there for later ones.
        /// </summary>
        ExWrapper m_Adaptor;

        // default constructor
        public MelmetoSmtpAgent()
        {
            // Each agent adds the same static resolver again, and the finalizer removes one copy,
            // so the number of registrations follows the number of live agents.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver);

            m_Log = new Logger(); // Per-connection log file - important because we can multi-thread
            CAgentCounter agentCounter = new CAgentCounter();
            // The counter counts this adaptor, which makes the DecrementAgents call in the
            // finalizer necessary to keep the count balanced.
            m_Adaptor = agentCounter.IncrementAgents(); // Per-connection adaptor object

            // Per-connection unique ID (for debugging only!)
            m_Cookie = Interlocked.Increment(ref m_smtpRef);

            // Do the protocol event handlers, but only if enabled
            if (m_Adaptor.Enabled)
            {
                // Protocol is called before any handler is attached. When Enabled is false,
                // nothing is subscribed and the agent only holds its adaptor and its place in the
                // count.
                m_Adaptor.Protocol();
                OnHeloCommand += new HeloCommandEventHandler(this.HeloEventHandler);
                OnEhloCommand += new EhloCommandEventHandler(this.EhloEventHandler);
                OnMailCommand += new MailCommandEventHandler(this.MailEventHandler);
                OnRcptCommand += new RcptCommandEventHandler(this.RcptEventHandler);
                OnDataCommand += new DataCommandEventHandler(this.DataEventHandler);
                OnEndOfData += new EndOfDataEventHandler(this.EndDataEventHandler);
                OnDisconnect += new DisconnectEventHandler(this.QuitEventHandler);
            }
        }

        // Deconstructor
        // Note: this does NOT remove the event handlers!
        ~MelmetoSmtpAgent()
        {
            // A new delegate to the same static method compares equal to the one added in the
            // constructor, so this removes one registration.
            AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(AssemblyResolver);
            CAgentCounter agentCounter = new CAgentCounter();
            // This lets the counter lower its count, call ReleaseMelmetoSinks if this was the last
            // agent, and complete and release the wrapper.
            agentCounter.DecrementAgents(m_Adaptor);
        }

        // Protocol event handlers

        private void HeloEventHandler(
                ReceiveCommandEventSource source,
                HeloCommandEventArgs eventArg)
        {
            m_Log.Log(LogLevel.TRACE, "MelmetoSmtpAgent.HeloEventHandler Cookie :{0}", m_Cookie);
            try
            {
                string cmd = "helo ";
                cmd += eventArg.Domain;
                // The text follows the SMTP line, so a client greeting with domain mail.test is
                // passed as "helo mail.test".
                m_Adaptor.SetProtocolISICCData("Command", cmd);
                
                // Some connection specific properties
                string ip = eventArg.SmtpSession.RemoteEndPoint.Address.ToString();
                // The remote address is read from the session and set again on every command, not
                // only the first.
                m_Adaptor.SetProtocolISessionData((int)tagSMTP_ISESSION_DATATYPE.SMTP_ISESSION_REMOTEIPV4ADDRESS, ip);
                
                m_Adaptor.MarshalContent = false;
                m_Adaptor.MarshalProps = false;
                // With all three flags off, only the command and session data set above are
                // offered to Execute.
                m_Adaptor.MarshalEnvelope = false;
                m_Adaptor.Execute();

                // Any errors ...
                if (m_Adaptor.EndProtocolConversation() == 1)
                {
                    string errstr = m_Adaptor.GetProtocolResponse();
                    SmtpResponse resp;
                    // TryParse accepts only a well-formed SMTP reply, for example "550 5.7.1
                    // Rejected". Other text cannot be sent as a reply, so the connection is
                    // dropped instead.
                    if (SmtpResponse.TryParse(errstr, out resp))
                    {
                        source.RejectCommand(resp);
                    }
                    else
                    {
                        source.Disconnect();
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so a failure in the adaptor leaves the
                // command unrejected and Exchange keeps processing the session.
                m_Log.Log(LogLevel.ERROR, "EXCEPTION: HeloEventHandler Cookie :{0} Error:{1}", m_Cookie, ex.ToString());
            }
        }
        /// <summary>
        /// This works like HeloEventHandler; only the command prefix differs.
        /// </summary>
        private void EhloEventHandler(
                ReceiveCommandEventSource source,
                EhloCommandEventArgs eventArg)
        {
            m_Log.Log(LogLevel.TRACE, "MelmetoSmtpAgent.EhloEventHandler Cookie :{0}", m_Cookie);
            try
            {
                string cmd = "ehlo ";
                cmd += eventArg.Domain;
                m_Adaptor.SetProtocolISICCData("Command", cmd);

                // Some connection specific properties
                string ip = eventArg.SmtpSession.RemoteEndPoint.Address.ToString();
                m_Adaptor.SetProtocolISessionData((int)tagSMTP_ISESSION_DATATYPE.SMTP_ISESSION_REMOTEIPV4ADDRESS, ip);
                
                m_Adaptor.MarshalContent = false;
                m_Adaptor.MarshalProps = false;
                m_Adaptor.MarshalEnvelope = false;
                m_Adaptor.Execute();

                // Any errors ...
                if (m_Adaptor.EndProtocolConversation() == 1)
                {
                    string errstr = m_Adaptor.GetProtocolResponse();
                    SmtpResponse resp;
                    if (SmtpResponse.TryParse(errstr, out resp))
                    {
                        source.RejectCommand(resp);
                    }
                    else
                    {
                        source.Disconnect();
                    }
                }

            }
            catch (Exception ex)
            {
                m_Log.Log(LogLevel.ERROR, "EXCEPTION: EhloEventHandler Cookie:{0} Error:{1}", m_Cookie, ex.ToString());
            }
        }
        private void MailEventHandler(
                ReceiveCommandEventSource source,
                MailCommandEventArgs eventArg)
        {
            m_Log.Log(LogLevel.TRACE, "MelmetoSmtpAgent.MailEventHandler Cookie :{0}", m_Cookie);
            try
            {
                // This is called first, before the new sender is set, because MAIL starts each
                // message and one session can carry several messages.
                m_Adaptor.FlushMessage();
                
                string cmd = "mail FROM:";
                cmd += "<" + eventArg.FromAddress.LocalPart + "@" + eventArg.FromAddress.DomainPart + ">";
                m_Adaptor.SetProtocolISICCData("Command", cmd);

                string ip = eventArg.SmtpSession.RemoteEndPoint.Address.ToString();
                m_Adaptor.SetProtocolISessionData((int)tagSMTP_ISESSION_DATATYPE.SMTP_ISESSION_REMOTEIPV4ADDRESS, ip);

                m_Adaptor.MarshalContent = false;
                m_Adaptor.MarshalProps = false;
                // MAIL and end of data are the only commands that marshal the envelope.
                m_Adaptor.MarshalEnvelope = true;
                m_Adaptor.Execute();

                // Any errors ...
                if (m_Adaptor.EndProtocolConversation() == 1)
                {
                    string errstr = m_Adaptor.GetProtocolResponse();
                    SmtpResponse resp;
                    if (SmtpResponse.TryParse(errstr, out resp))
                    {
                        source.RejectCommand(resp);
                    }
                    else
                    {
                        source.Disconnect();
                    }
                }
            }
            catch (Exception ex)
            {
                m_Log.Log(LogLevel.ERROR, "EXCEPTION: MailEventHandler Cookie :{0} Error :{1}", m_Cookie, ex.ToString());
            }
        }
        
        private void RcptEventHandler(
                ReceiveCommandEventSource source,
                RcptCommandEventArgs eventArg)
        {
            m_Log.Log(LogLevel.TRACE, "MelmetoSmtpAgent.RcptEventHandler Cookie :{0}", m_Cookie);
            try
            {
                string cmd = "rcpt ";
                cmd += "TO:";
                cmd += "<" + eventArg.RecipientAddress.LocalPart + "@" + eventArg.RecipientAddress.DomainPart + ">";
                m_Adaptor.SetProtocolISICCData("Command", cmd);

                string ip = eventArg.SmtpSession.RemoteEndPoint.Address.ToString();
                m_Adaptor.SetProtocolISessionData((int)tagSMTP_ISESSION_DATATYPE.SMTP_ISESSION_REMOTEIPV4ADDRESS, ip);

                // add the recipient
                m_Adaptor.AddEnvelopeRecipient(eventArg.RecipientAddress.ToString());

                m_Adaptor.MarshalContent = false;
                m_Adaptor.MarshalProps = false;
                m_Adaptor.MarshalEnvelope = false;
                m_Adaptor.Execute();

                // Any errors ...
                if (m_Adaptor.EndProtocolConversation() == 1)
                {
                    string errstr = m_Adaptor.GetProtocolResponse();
                    SmtpResponse resp;
                    if (SmtpResponse.TryParse(errstr, out resp))
                    {
                        source.RejectCommand(resp);
                    }
                    else
                    {
                        source.Disconnect();
                    }
                }
            }
            catch (Exception ex)
            {
                m_Log.Log(LogLevel.ERROR, "EXCEPTION: RcptEventHandler Cookie :{0} Error :{1}", m_Cookie, ex.ToString());
            }
        }
        
        private void DataEventHandler(
                ReceiveCommandEventSource source,
                DataCommandEventArgs eventArg)
        {
            m_Log.Log(LogLevel.TRACE, "MelmetoSmtpAgent.DataEventHandler Cookie :{0}", m_Cookie);
            try
            {
                // DATA is reported as a bdat command carrying the MIME stream length, so a length
                // of 2048 gives "bdat 2048".
                string cmd = "bdat ";
                cmd = cmd + eventArg.MailItem.MimeStreamLength;
                m_Adaptor.SetProtocolISICCData("Command", cmd);
                
                string ip = eventArg.SmtpSession.RemoteEndPoint.Address.ToString();
                m_Adaptor.SetProtocolISessionData((int)tagSMTP_ISESSION_DATATYPE.SMTP_ISESSION_REMOTEIPV4ADDRESS, ip);

                m_Adaptor.MarshalContent = false;
                m_Adaptor.MarshalProps = false;
                m_Adaptor.MarshalEnvelope = false;
                m_Adaptor.Execute();

                // Any errors ...
                if (m_Adaptor.EndProtocolConversation() == 1)
                {
                    string errstr = m_Adaptor.GetProtocolResponse();
                    SmtpResponse resp;
                    if (SmtpResponse.TryParse(errstr, out resp))
                    {
                        source.RejectCommand(resp);
                    }
                    else
                    {
                        source.Disconnect();
                    }
                }
            }
            catch (Exception ex)
            {
                m_Log.Log(LogLevel.ERROR, "EXCEPTION: DataEventHandler Cookie:{0} Error :{1}", m_Cookie, ex.ToString());
            }
        }

        private void EndDataEventHandler(
                ReceiveMessageEventSource source,
                EndOfDataEventArgs eventArg)
        {
            m_Log.Log(LogLevel.TRACE, "MelmetoSmtpAgent.EndDataEventHandler Cookie :{0}", m_Cookie);
            try
            {
                // The helper is built for each message with this session's cookie and log.
                ExHelper eh = new ExHelper(m_Cookie, m_Log);

                string cmd = "_eod ";
                m_Adaptor.SetProtocolISICCData("Command", cmd);

                string ip = eventArg.SmtpSession.RemoteEndPoint.Address.ToString();
                m_Adaptor.SetProtocolISessionData((int)tagSMTP_ISESSION_DATATYPE.SMTP_ISESSION_REMOTEIPV4ADDRESS, ip);

                // Insert the message into the Adaptor
                eh.Stream_MailItemToAdaptor(eventArg.MailItem, m_Adaptor);

                // Add the envelope correspondents to the Adaptor
                eh.AddEnvelopeCorrespondents(eventArg.MailItem, m_Adaptor);

                m_Adaptor.MarshalContent = true;
                m_Adaptor.MarshalProps = true;
                m_Adaptor.MarshalEnvelope = true;
                // End of data is the only point where content, properties and envelope are all
                // marshalled, after the message and its correspondents were loaded above.
                m_Adaptor.Execute();

                // Any errors ...
                if (m_Adaptor.EndProtocolConversation() == 1)
                {
                    string errstr = m_Adaptor.GetProtocolResponse();
                    SmtpResponse resp;
                    if (SmtpResponse.TryParse(errstr, out resp))
                    {
                        // The event source here is a message source, so the whole message is
                        // rejected rather than a single command.
                        source.RejectMessage(resp);
                    }
                    else
                    {
                        source.Disconnect();
                    }
                }
                else
                {
                    // Custom properties are copied back onto the mail item only when the message
                    // is accepted, so a rejected message gets none.
                    eh.CustomProperties_AdaptorToMailItem(m_Adaptor, eventArg.MailItem);
                }
            }
            catch (Exception ex)
            {
                m_Log.Log(LogLevel.ERROR, "EXCEPTION: EndDataEventHandler Cookie :{0} Error :{1}", m_Cookie, ex.ToString());
            }
        }
        
        private void QuitEventHandler(
                DisconnectEventSource source,
                DisconnectEventArgs eventArg)
        {
            m_Log.Log(LogLevel.TRACE, "MelmetoSmtpAgent.QuitEventHandler Cookie :{0}", m_Cookie);
            try
            {
                // Disconnect is reported as "quit ". No rejection check follows, because no
                // command is left to reject.
                string cmd = "quit ";
                m_Adaptor.SetProtocolISICCData("Command", cmd);

                string ip = eventArg.SmtpSession.RemoteEndPoint.Address.ToString();
                m_Adaptor.SetProtocolISessionData((int)tagSMTP_ISESSION_DATATYPE.SMTP_ISESSION_REMOTEIPV4ADDRESS, ip);

                m_Adaptor.MarshalContent = false;
                m_Adaptor.MarshalProps = false;
                m_Adaptor.MarshalEnvelope = false;
                m_Adaptor.Execute();
            }
            catch (Exception ex)
            {
                m_Log.Log(LogLevel.ERROR, "EXCEPTION: QuitEventHandler Cookie :{0} Error :{1}", m_Cookie, ex.ToString());
            }
        }

        /// <summary>
        /// This handles failed loads for any assembly whose requested name contains Melmeto. The
        /// part before the first comma is used as the file name, so "MelmetoCore, Culture=neutral"
        /// loads MelmetoCore.dll from the install directory.
        /// </summary>
        static Assembly AssemblyResolver(object p, ResolveEventArgs args)
        {
            if (args.Name.Contains("Melmeto"))
            {
                string installPath = Utilities.GetMelmetoInstallDirectory();
                return Assembly.LoadFrom(Path.Combine(installPath, args.Name.Split(',')[0] + ".dll"));
            }

            // Returning null leaves other names to other resolvers or to the normal load failure.
            return null;
        }
    }
}
