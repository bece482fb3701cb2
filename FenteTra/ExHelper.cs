/*
 * Moves a transport mail item's MIME content, envelope and custom properties into and out of an
 * ExWrapper adaptor. Content crosses through the adaptor's COM stream, which is wrapped as a .NET
 * Stream and copied by StreamSourceToTarget in either direction. Custom properties travel as
 * root-part headers that share one fixed name: their values are handed to the adaptor, the headers
 * can be stripped, and adaptor values are appended back as new headers. Recipients go to the
 * adaptor as one semicolon-joined string, and the item's recipient list is reconciled against the
 * string that comes back.
 */
using System;
using System.Text;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.Transport.Routing;

using Melmeto.Managed.Helpers;

using ExAdaptorLib;  // ExWrapper
using ExLogger;

namespace FenteTra
{
    public class ExHelper
    {
        Logger m_Log;    
        /// <summary>
        /// Used only to tag this helper's log lines with the calling agent's cookie.
        /// </summary>
        long m_Cookie = 0;
        public ExHelper(long cookie, Logger logger)
        {
            m_Cookie = cookie;
            m_Log = logger;
        }
     
        public Logger Logger
        {
            get { return m_Log; }
        }

        /// <summary>
        /// Copies the item's full MIME stream into the adaptor's COM stream. The target is resized
        /// to the source length first, so a COM stream that held longer content ends exactly where
        /// the new message does. IsComObject guards the release because ReleaseComObject throws for
        /// an object that is not a COM wrapper.
        /// </summary>
        public void Stream_MailItemToAdaptor(MailItem mailItem, ExWrapper wrapper)
        {
            Object stream = wrapper.GetCDOStream();
          
            using (IStreamAdaptor comStreamTarget = new IStreamAdaptor((System.Runtime.InteropServices.ComTypes.IStream)stream))
            {
                using (Stream mailItemStream = mailItem.GetMimeReadStream())
                {
                    comStreamTarget.SetLength(mailItemStream.Length);
                    StreamSourceToTarget(mailItemStream, comStreamTarget);
                }
            }

            if (System.Runtime.InteropServices.Marshal.IsComObject(stream))
                System.Runtime.InteropServices.Marshal.ReleaseComObject(stream);
        }

        /// <summary>
        /// Replaces the item's MIME content with the adaptor's stream. The write stream is closed
        /// inside StreamSourceToTarget, and the COM reference is released afterwards, as in
        /// Stream_MailItemToAdaptor.
        /// </summary>
        public void Stream_AdaptorToMailItem(ExWrapper wrapper, MailItem mailItem)
        {
            Object stream = wrapper.GetCDOStream();

            using (IStreamAdaptor comStreamSource = new IStreamAdaptor((System.Runtime.InteropServices.ComTypes.IStream)stream))
            {
                using (Stream mailItemStream = mailItem.GetMimeWriteStream())
                {
                    StreamSourceToTarget(comStreamSource, mailItemStream );
                }
            }

            if (System.Runtime.InteropServices.Marshal.IsComObject(stream))
                System.Runtime.InteropServices.Marshal.ReleaseComObject(stream);
        }

        /// <summary>
        /// Copies in 4096-byte chunks until Read returns 0, so the final pass writes zero bytes.
        /// The target is flushed and closed here, which means callers must not use it afterwards
        /// and their using blocks dispose an already closed stream. The source is left open.
        /// </summary>
        public void StreamSourceToTarget(Stream stmSource, Stream stmTarget)
        {
            byte[] buffer = new byte[4096];
            int bytesRead = 0;
            do
            {
                bytesRead = stmSource.Read(buffer, 0, buffer.Length);                                
                stmTarget.Write(buffer, 0, bytesRead);
            } while (bytesRead != 0);

            stmTarget.Flush();
            stmTarget.Close();
        }

        /// <summary>
        /// Joins the recipients with ';' and adds no trailing separator, so a@x and b@y become
        /// "a@x;b@y", and no recipients give an empty string.
        /// </summary>
        public void AddEnvelopeCorrespondents( MailItem mailItem, ExWrapper wrapper )
        {
            Logger.Log(LogLevel.TRANSACTION, "AddEnvelopeCorrespondents {0}", m_Cookie);

            StringBuilder sbRecipients = new StringBuilder();
            foreach (EnvelopeRecipient recip in mailItem.Recipients)
            {
                if (0 < sbRecipients.Length)
                {
                    sbRecipients.Append(';');
                }
                sbRecipients.Append(recip.Address.ToString());
            }

            wrapper.EnvelopeRecipients = sbRecipients.ToString();
            wrapper.EnvelopeSender = mailItem.FromAddress.ToString();
        }

        /// <summary>
        /// Recipients found in both lists are left untouched and keep their DSN requests. colRecips
        /// maps lowercased addresses to the DSN types recorded before Execute, and those types are
        /// restored only on recipients that are re-added.
        /// </summary>
        public void SetEnvelopeCorrespondents(ExWrapper wrapper, MailItem mailItem, Dictionary<string, DsnTypeRequested> colRecips)
        {
            Logger.Log(LogLevel.TRANSACTION, "SetEnvelopeCorrespondents {0}", m_Cookie);
            // Called before EnvelopeRecipients and EnvelopeSender are read.
            wrapper.GetEnvelopeData();
            string recips = wrapper.EnvelopeRecipients; 
            Logger.Log(LogLevel.TRANSACTION, "SetEnvelopeCorrespondents to {0}", recips);

            recips = recips.Replace(',', ';');  //convert any comma delimeters to semicolon so all recip delimeters are semicolons
            // For example, "a@x, b@y;c@z" gives three entries, and each is trimmed of the space
            // left after a delimiter.
            string[] Recipients = recips.Split(new Char[] { ';' });

            List<RoutingAddress> ra = new List<RoutingAddress>();
            foreach (string r in Recipients)
            {
                ra.Add(new RoutingAddress(r.Trim()));
            }

            // Removals are gathered first and applied in a separate loop, so Recipients is not
            // changed while its own foreach is running.
            List<RoutingAddress> RemoveItems = new List<RoutingAddress>();

            foreach (EnvelopeRecipient r in mailItem.Recipients)
            {
                if (!ra.Contains(r.Address))
                {
                    RemoveItems.Add(r.Address);
                }
            }

            foreach (RoutingAddress rem in RemoveItems)
            {
                Logger.Log(LogLevel.TRANSACTION, "SetEnvelopeCorrespondents: Remove {0}", rem.ToString());
                mailItem.Recipients.Remove(rem);
            }

            List<RoutingAddress> AddItems = new List<RoutingAddress>();
            foreach (RoutingAddress addr in ra)
            {
                if (false == mailItem.Recipients.Contains(addr))
                {
                    Logger.Log(LogLevel.TRANSACTION, "SetEnvelopeCorrespondents: Add {0}", addr.ToString());
                                       
                    mailItem.Recipients.Add(addr);

                    // The new recipient is taken to be the last item in Recipients.
                    if (colRecips.ContainsKey(addr.ToString().ToLower()))
                    {
                        mailItem.Recipients[mailItem.Recipients.Count - 1].RequestedReports = colRecips[addr.ToString().ToLower()];
                    }

                }
            }

            Logger.Log(LogLevel.TRANSACTION, "SetEnvelopeCorrespondents: From {0}", wrapper.EnvelopeSender);
            // The sender is always overwritten, even when only the recipients changed.
            mailItem.FromAddress = new RoutingAddress(wrapper.EnvelopeSender);
        }

        // Custom properties are carried on the mail item as separate custom headers.

        string custHeaderName = "X-ExProperty";

        /// <summary>
        /// A null item returns after the log line. Exceptions are logged and swallowed, so values
        /// set before a failure stay in the adaptor.
        /// </summary>
        public void CustomProperties_MailItemToAdaptor(MailItem mail, ExWrapper adaptor)
        {
            Logger.Log(LogLevel.TRANSACTION, "CustomProperties_FromMailItemHeadersToAdaptorProps {0}", m_Cookie);

            if (null == mail) return;

            try
            {
                Header[] headers = GetCustomPropertiesFromMailItem(mail);

                foreach (Header head in headers)
                {
                    adaptor.SetEncodedCustomPropItem(head.Value); 
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.ERROR, "EXCEPTION: CustomProperties_FromMailItemHeadersToAdaptorProps :{0}", ex);
            }
        }

        /// <summary>
        /// Appends one header per adaptor property to the root part. It returns quietly when the
        /// item or its message is null, and headers appended before an exception remain in place.
        /// </summary>
        public void CustomProperties_AdaptorToMailItem(ExWrapper adaptor, MailItem mailItem)
        {
            Logger.Log(LogLevel.TRANSACTION, "CustomProperties_FromAdaptorPropsToMailItemHeaders {0}", m_Cookie);

            if (null == mailItem || null == mailItem.Message )
            {
                return;
            }

            try
            {
                ArrayList entries = GetCustomPropertiesFromAdaptor(adaptor);
                HeaderList headerList = mailItem.Message.RootPart.Headers;
                int iCount = entries.Count;

                for (int i = 0; i < iCount; i++)
                {
                    TextHeader header = new TextHeader(custHeaderName, entries[i] as string);
                    headerList.AppendChild(header);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.ERROR, "EXCEPTION: CustomProperties_FromAdaptorPropsToMailItemHeaders {0}", ex );
            }
        }

        /// <summary>
        /// Indexes from 0 to GetNumCustomProps() - 1, so a count of zero gives an empty list.
        /// </summary>
        protected ArrayList GetCustomPropertiesFromAdaptor(ExWrapper adaptor)
        {
            Logger.Log(LogLevel.TRANSACTION, "GetCustomPropertiesFromAdaptor {0}", m_Cookie);
            ArrayList props = new ArrayList();

            uint UCount = adaptor.GetNumCustomProps();
            for (uint i = 0; i < UCount; i++)
            {
                string val;
                adaptor.GetEncodedCustomPropItem(i, out val);
                props.Add(val);
            }

            return props;
        }

        protected Header[] GetCustomPropertiesFromMailItem(MailItem mailItem)
        {
            Logger.Log(LogLevel.TRANSACTION, "GetCustomPropertiesFromMailItem {0}", m_Cookie);

            HeaderList hlist = mailItem.Message.RootPart.Headers;
            Header[] headers = hlist.FindAll(custHeaderName);
            return headers;
        }

        /// <summary>
        /// Callers run this before streaming the content to the adaptor, so the adaptor's copy of
        /// the content has no such headers.
        /// </summary>
        public void StripCustomPropertyHeadersFromMailItem(MailItem mailItem)
        {
            Logger.Log(LogLevel.TRANSACTION, "StripCustomPropertyHeadersFromMailItem {0}", m_Cookie);

            HeaderList hlist = mailItem.Message.RootPart.Headers;

            hlist.RemoveAll(custHeaderName);
        }
    }
}
