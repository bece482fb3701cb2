/*
 * Exchange routing agent that hands each submitted and each routed message to an ExWrapper adaptor
 * on a thread-pool thread. The constructor gets this agent's adaptor from CAgentCounter and
 * subscribes both handlers only when that adaptor is Enabled. Each handler bumps the
 * queued-message count, takes an async context and queues work carrying the source, arguments,
 * context and cookie. The worker copies properties, content and envelope into a new adaptor, calls
 * Execute, and then either deletes the message on abort or copies changes back. Both workers write
 * any generated messages into a replay directory and always complete the context.
 */
using System;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Net.Mail;
using System.Collections.Generic;


using Microsoft.Win32;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport; 
using Microsoft.Exchange.Data.Transport.Smtp; 
using Microsoft.Exchange.Data.Transport.Email; 
using Microsoft.Exchange.Data.Transport.Routing;



using ObreVan;

using ExAdaptorLib;
using ExLogger;
using Melmeto.Managed.Helpers;  

namespace FenteTra
{
    public class MelmetoRoutingAgent : RoutingAgent
    {
        /// <summary>
        /// Order matters here. Property values go to the adaptor and their headers are stripped
        /// before the content is streamed. After Execute, the content is written back first, then
        /// properties are appended as headers so they land on the new content, and the envelope is
        /// handled last.
        /// </summary>
        public static void MelmetoSubmittedHandler_Async(object parms)
        {
            AsyncSubmittedObject oParms = parms as AsyncSubmittedObject;
            ExWrapper wrapper = new ExWrapper();
            Logger logger = new Logger();

            try
            {
                ExHelper helper = new ExHelper(oParms.Cookie, logger);
                wrapper.MsgSub();
                Dictionary<string, DsnTypeRequested> dicRecips = new Dictionary<string,DsnTypeRequested>();
                foreach (EnvelopeRecipient e in oParms.Args.MailItem.Recipients)
                {
                    // Lets SetEnvelopeCorrespondents restore DSN requests on recipients that the
                    // adaptor re-adds. If two addresses differ only in case, Add throws and the
                    // catch ends processing of the message.
                    dicRecips.Add(e.Address.ToString().ToLower(), e.RequestedReports);
                    logger.Log(LogLevel.TRANSACTION, "Envelope Recipient: " + e.Address.ToString() + " (DSN:" + e.RequestedReports.ToString() + ")");
                }

                helper.CustomProperties_MailItemToAdaptor(oParms.Args.MailItem, wrapper);
                helper.StripCustomPropertyHeadersFromMailItem(oParms.Args.MailItem);
                helper.Stream_MailItemToAdaptor(oParms.Args.MailItem, wrapper);
            
                helper.AddEnvelopeCorrespondents(oParms.Args.MailItem, wrapper); 

                // Cleared before Execute, so that when they are read afterwards they show whether
                // the content or the envelope must be copied back.
                wrapper.Dirty = false;
                wrapper.EnvelopeDirty = false;
                
                wrapper.MarshalContent = true;
                wrapper.MarshalProps = true;
                wrapper.MarshalEnvelope = true;
                
                wrapper.Execute();

                logger.Log(LogLevel.TRANSACTION, "MelmetoSubmittedHandler Execute() complete, Cookie :{0}", oParms.Cookie);

                // On abort the message is deleted and nothing is copied back, but generated emails
                // are still written.
                if (wrapper.MessageAborted() == 1)
                {
                    oParms.Source.Delete();
                    logger.Log(LogLevel.TRACE, "Message aborted by MelmetoSubmittedHandler() Cookie :{0}", oParms.Cookie);
                }
                else
                {   
                    if (wrapper.Dirty)
                    {
                        helper.Stream_AdaptorToMailItem(wrapper, oParms.Args.MailItem);
                    }

                    helper.CustomProperties_AdaptorToMailItem(wrapper, oParms.Args.MailItem);

                    if (wrapper.EnvelopeDirty)
                    {
                        helper.SetEnvelopeCorrespondents(wrapper, oParms.Args.MailItem, dicRecips);
                    }
                }

                SendGeneratedEmails(wrapper, helper);
            }
            catch (Exception ex)
            {
                logger.Log(LogLevel.ERROR, "EXCEPTION: MelmetoSubmittedHandler Cookie :{0} Error:{1}", oParms.Cookie, ex.ToString());
            }
            finally
            {
                // Runs on success, exception and abort alike. It balances the handler's
                // CountQueuedMessage(1), releases the adaptor, and completes the async context so
                // transport resumes the message.
                wrapper.CountQueuedMessage(-1);
                wrapper.Complete();
                if (System.Runtime.InteropServices.Marshal.IsComObject(wrapper))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(wrapper);
                oParms.Context.Complete();
            }
        }
        /// <summary>
        /// Carries the event's source, arguments, async context and cookie to the thread-pool
        /// worker, which can receive only one object.
        /// </summary>
        public class AsyncSubmittedObject 
        {
            private SubmittedMessageEventSource m_source;
            private QueuedMessageEventArgs m_args;
            private AgentAsyncContext m_context;
            private long m_cookie;

            public AsyncSubmittedObject(SubmittedMessageEventSource source, QueuedMessageEventArgs eventArg, AgentAsyncContext asyncContext, long cookie)
            {
                m_source = source;
                m_args = eventArg;
                m_context = asyncContext;
                m_cookie = cookie;
            }

            public SubmittedMessageEventSource Source
            {
                get { return m_source; }
            }

            public QueuedMessageEventArgs Args
            {
                get { return m_args; }
            }

            public AgentAsyncContext Context
            {
                get { return m_context; }
            }

            public long Cookie
            {
                get { return m_cookie; }
            }

        }

        /// <summary>
        /// Shared by all agents; each constructor increments it, so the first agent gets cookie 1
        /// and the next gets 2.
        /// </summary>
        static long m_routingRef = 0;
        long m_Cookie;
        /// <summary>
        /// Counts the enabled agents created since the last reset by a disabled one.
        /// </summary>
        static private long g_lAgentsRouted = 0;


        /// <summary>
        /// Obtained from IncrementAgents and returned through DecrementAgents in the finalizer. Its
        /// Enabled value decides whether the handlers are attached.
        /// </summary>
        ExWrapper m_Adaptor;

        public MelmetoRoutingAgent(SmtpServer server) 
        {
            // The resolver is consulted only when normal assembly probing fails.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver);

            CAgentCounter agentCounter = new CAgentCounter();
            m_Adaptor = agentCounter.IncrementAgents();

            m_Cookie = Interlocked.Increment(ref m_routingRef);

            if (m_Adaptor.Enabled == true)
            {
                this.OnSubmittedMessage += new SubmittedMessageEventHandler(MelmetoSubmittedHandler);
                this.OnRoutedMessage += new RoutedMessageEventHandler(MelmetoRoutingHandler);
                Interlocked.Increment(ref g_lAgentsRouted);
            }
            else
            {
                // A disabled agent created after enabled ones requests a collection and resets the
                // count. This means it happens once until another enabled agent is created.
                if (Interlocked.Read(ref g_lAgentsRouted) > 0) 
                {
                    GC.Collect();
                    Interlocked.Exchange(ref g_lAgentsRouted, 0);
                } 
            }
        }
        /// <summary>
        /// Runs on the finalizer thread. A new delegate for the same static method compares equal
        /// to the one attached, so the removal detaches the resolver.
        /// </summary>
        ~MelmetoRoutingAgent()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(AssemblyResolver);

            CAgentCounter agentCounter = new CAgentCounter();
            agentCounter.DecrementAgents(m_Adaptor);

            this.m_Adaptor = null; 
        }

        /// <summary>
        /// Returns at once; the async context holds the message until the worker calls Complete.
        /// </summary>
        void MelmetoSubmittedHandler(SubmittedMessageEventSource source, QueuedMessageEventArgs eventArg) 
        {
            m_Adaptor.CountQueuedMessage(1);
            ThreadPool.QueueUserWorkItem(MelmetoSubmittedHandler_Async, new AsyncSubmittedObject(source, eventArg, base.GetAgentAsyncContext(), m_Cookie));
        }

        /// <summary>
        /// Same role as AsyncSubmittedObject, but for the routed event.
        /// </summary>
        public class AsyncRoutedObject 
        {
            private RoutedMessageEventSource m_source;
            private QueuedMessageEventArgs m_args;
            private AgentAsyncContext m_context;
            private long m_cookie;

            public AsyncRoutedObject(RoutedMessageEventSource source, QueuedMessageEventArgs eventArg, AgentAsyncContext asyncContext, long cookie)
            {
                m_source = source;
                m_args = eventArg;
                m_context = asyncContext;
                m_cookie = cookie;
            }

            public RoutedMessageEventSource Source
            {
                get { return m_source; }
            }

            public QueuedMessageEventArgs Args
            {
                get { return m_args; }
            }

            public AgentAsyncContext Context
            {
                get { return m_context; }
            }

            public long Cookie
            {
                get { return m_cookie; }
            }

        }


        /// <summary>
        /// Follows the submitted path with three differences: no DSN map is kept, envelope changes
        /// are not copied back, and adaptor properties are not written back as headers.
        /// Custom-property headers are stripped again after any content write-back, so none leave
        /// this stage.
        /// </summary>
        public static void MelmetoRoutingHandler_Async(object parms)
        {
            AsyncRoutedObject oParms = parms as AsyncRoutedObject;
            ExWrapper wrapper = new ExWrapper();
            Logger logger = new Logger();

            try
            {
                ExHelper helper = new ExHelper(oParms.Cookie, logger);

                wrapper.Routing();

                foreach (EnvelopeRecipient e in oParms.Args.MailItem.Recipients)
                {
                    logger.Log(LogLevel.TRANSACTION, "Envelope Recipient: " + e.Address.ToString());
                }            

                helper.CustomProperties_MailItemToAdaptor(oParms.Args.MailItem, wrapper);
                helper.StripCustomPropertyHeadersFromMailItem(oParms.Args.MailItem);
                helper.Stream_MailItemToAdaptor(oParms.Args.MailItem, wrapper);
            
                helper.AddEnvelopeCorrespondents(oParms.Args.MailItem, wrapper);          

                // Only the content flag is cleared here, because this path never copies the
                // envelope back.
                wrapper.Dirty = false;
                
                wrapper.MarshalContent = true;
                wrapper.MarshalProps = true;
                wrapper.MarshalEnvelope = true;
                
                wrapper.Execute();

                logger.Log(LogLevel.TRANSACTION, "MelmetoRoutingHandler Execute() complete, magick cookie {0}", oParms.Cookie);

                if (wrapper.MessageAborted() == 1)
                {
                    oParms.Source.Delete();
                    logger.Log(LogLevel.TRACE, "Message aborted by MelmetoRoutingHandler() Cookie :{0}", oParms.Cookie);
                }
                else
                {                    
                    if (wrapper.Dirty)
                    {
                        helper.Stream_AdaptorToMailItem(wrapper, oParms.Args.MailItem);
                    }

                    helper.StripCustomPropertyHeadersFromMailItem(oParms.Args.MailItem);                                        
                }

                SendGeneratedEmails(wrapper, helper);
            }
            catch (Exception ex)
            {
                logger.Log(LogLevel.ERROR, "EXCEPTION: MelmetoRoutingHandler Cookie :{0} Error :{1}", oParms.Cookie, ex.ToString());
            }
            finally
            {
                wrapper.CountQueuedMessage(-1);
                wrapper.Complete();
                if (System.Runtime.InteropServices.Marshal.IsComObject(wrapper))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(wrapper);
                oParms.Context.Complete();
            }
        }

        void MelmetoRoutingHandler(RoutedMessageEventSource source, QueuedMessageEventArgs eventArg)
        {
            m_Adaptor.CountQueuedMessage(1);
            ThreadPool.QueueUserWorkItem(MelmetoRoutingHandler_Async, new AsyncRoutedObject(source, eventArg, base.GetAgentAsyncContext(), m_Cookie));
        }

     
        /// <summary>
        /// For each adaptor result, writes X-Sender, X-Receiver and a fixed Received line to a temp
        /// file and has the adaptor prepare the item. It then appends the item's COM stream and
        /// moves the file into the replay directory. Any exception ends the loop and is logged, and
        /// a temp file not yet moved stays where it was created.
        /// </summary>
        static void SendGeneratedEmails(ExWrapper adaptor, ExHelper helper)
        {
            try
            {
                int iCountEmails = adaptor.GetResultsCount();
                helper.Logger.Log(LogLevel.TRANSACTION, "SendGeneratedEmails()  emails to send :{0}", iCountEmails);
                // With no results, neither the registry lookup nor any file work happens.
                if (0 == iCountEmails) return;

                var registrar = new MelmetoRegistrar();
                var replayDirPath = registrar.GetReplayDirectoryPath();

                helper.Logger.Log(LogLevel.TRANSACTION, "Got Replay Directory : {0}", replayDirPath);   
             
                int bytesRead = 1;
                byte[] buffer = new byte[4096];

                for (int i = 0; i < iCountEmails; i++)
                {
                    string fromAddress;
                    string recipients;

                    // The recipients string is written as one X-Receiver line, exactly as the
                    // adaptor returns it.
                    adaptor.GetResultsItemSenderRecips(i, out fromAddress, out recipients);

                    string xsender = ("X-Sender: " + fromAddress);
                    string xrecips = ("X-Receiver: " + recipients);
                    
                    // An empty sender or recipient list is only logged; the file is still written.
                    if (0 == fromAddress.Length || 0 == recipients.Length)
                    {
                        helper.Logger.Log(LogLevel.ERROR, "SendGeneratedEmails() generating an invalid email. x-sender or x-receiver empty");
                    }

                    string receivedLine = ("Received: EMU");
                    string tempFile = Path.GetTempFileName();

                    using (TextWriter tempFileTextWriter = new StreamWriter(tempFile))
                    {
                        tempFileTextWriter.WriteLine(xsender);
                        tempFileTextWriter.WriteLine(xrecips);
                        tempFileTextWriter.WriteLine(receivedLine);
                        tempFileTextWriter.Flush();
                        tempFileTextWriter.Close();
                    }

                    adaptor.PrepResultsItemForSubmission(i);

                    using (Stream tempFileStream = new FileStream(tempFile, FileMode.Append, FileAccess.Write))
                    {

                        object comStream = adaptor.GetResultsItemStream(i);

                        using (IStreamAdaptor comStreamAdaptor = new IStreamAdaptor((System.Runtime.InteropServices.ComTypes.IStream)comStream))
                        {
                            do
                            {
                                bytesRead = comStreamAdaptor.Read(buffer, 0, buffer.Length);
                                tempFileStream.Write(buffer, 0, bytesRead);
                            } while (0 != bytesRead);

                            tempFileStream.Flush();
                            tempFileStream.Close();
                        }

                        if (System.Runtime.InteropServices.Marshal.IsComObject(comStream))
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(comStream);
                    }

                    // ToString("N") gives 32 hex digits without hyphens. The file gets its .eml
                    // name only once it is complete.
                    string emlFile = Path.Combine(replayDirPath, Guid.NewGuid().ToString("N") + ".eml");
                    File.Move(tempFile, emlFile);

                    helper.Logger.Log(LogLevel.TRANSACTION, "Email created as :{0}", emlFile);
                }
            }
            catch (Exception e)
            {
                helper.Logger.Log(LogLevel.ERROR, "EXCEPTION: SendGeneratedEmails :{0}", e.ToString());
            }
        }
        
        /// <summary>
        /// For names containing the checked substring, loads the part before the first comma plus
        /// ".dll" from the install directory; for example, "A.B, Version=..., Culture=neutral"
        /// loads A.B.dll. Any other name gets null, so that load fails as usual.
        /// </summary>
        static Assembly AssemblyResolver(Object p, ResolveEventArgs args) 
        {
            if (args.Name.Contains("Melmeto"))
            {
                string installpath = Utilities.GetMelmetoInstallDirectory();
                return Assembly.LoadFrom(Path.Combine(installpath, args.Name.Split(',')[0] + ".dll"));
            }

            // ---- cant find assembly
            return null;
        }
        
        
    }
}
