// Stand-in for ExAdaptorLib, the product's native engine reached through COM, which can't be had here.
// It holds what the agents hand it and, at Execute, gives back the answer that Engine (set by a test) writes
// into it: a protocol response that ends the conversation, an abort, new content, a new envelope, custom
// properties, generated emails. With no Engine set it passes everything through unchanged.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;
using System.Threading;

namespace ExAdaptorLib
{
    public enum tagSMTP_ISESSION_DATATYPE
    {
        SMTP_ISESSION_REMOTEIPV4ADDRESS = 1
    }

    public class ExWrapper
    {
        public static bool EngineEnabled = true;
        public static Action<ExWrapper> Engine;
        public static int ManagedAgents;
        public static int QueuedMessages;
        public static bool SinksReleased;

        public string Mode;
        public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
        public readonly Dictionary<int, string> SessionData = new Dictionary<int, string>();
        public MemoryStream Content = new MemoryStream();
        public string EnvelopeSender = "";
        public string EnvelopeRecipients = "";
        public readonly List<string> CustomProps = new List<string>();
        public readonly List<Tuple<string, string, byte[]>> Results = new List<Tuple<string, string, byte[]>>();
        public bool MarshalContent, MarshalProps, MarshalEnvelope, Dirty, EnvelopeDirty;
        public string ProtocolResponse;
        public bool Aborted;

        public bool Enabled
        {
            get { return EngineEnabled; }
        }

        public void Protocol() { Mode = "Protocol"; }
        public void MsgSub() { Mode = "MsgSub"; }
        public void Routing() { Mode = "Routing"; }

        public void Execute()
        {
            if (Engine != null)
            {
                Engine(this);
            }
        }

        public void SetProtocolISICCData(string name, string value) { Data[name] = value; }
        public void SetProtocolISessionData(int type, string value) { SessionData[type] = value; }
        public int EndProtocolConversation() { return ProtocolResponse != null ? 1 : 0; }
        public string GetProtocolResponse() { return ProtocolResponse; }
        public int MessageAborted() { return Aborted ? 1 : 0; }

        public void FlushMessage()
        {
            Content = new MemoryStream();
            EnvelopeSender = "";
            EnvelopeRecipients = "";
            CustomProps.Clear();
        }

        public void AddEnvelopeRecipient(string recipient)
        {
            EnvelopeRecipients += (EnvelopeRecipients.Length > 0 ? ";" : "") + recipient;
        }

        // The engine's envelope is already in EnvelopeSender and EnvelopeRecipients.
        public void GetEnvelopeData() { }

        public object GetCDOStream()
        {
            Content.Position = 0;
            return new ComStream(Content);
        }

        public void SetEncodedCustomPropItem(string value) { CustomProps.Add(value); }
        public uint GetNumCustomProps() { return (uint)CustomProps.Count; }
        public void GetEncodedCustomPropItem(uint index, out string value) { value = CustomProps[(int)index]; }

        public int GetResultsCount() { return Results.Count; }

        public void GetResultsItemSenderRecips(int index, out string sender, out string recipients)
        {
            sender = Results[index].Item1;
            recipients = Results[index].Item2;
        }

        public void PrepResultsItemForSubmission(int index) { }
        public object GetResultsItemStream(int index) { return new ComStream(new MemoryStream(Results[index].Item3)); }

        public void CountManagedAgents(int n) { Interlocked.Add(ref ManagedAgents, n); }
        public void CountQueuedMessage(int n) { Interlocked.Add(ref QueuedMessages, n); }
        public void ReleaseMelmetoSinks() { SinksReleased = true; }
        public void Complete() { }
    }

    // A COM IStream over a buffer.
    class ComStream : IStream
    {
        readonly MemoryStream buffer;

        public ComStream(MemoryStream buffer)
        {
            this.buffer = buffer;
        }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int n = buffer.Read(pv, 0, cb);
            if (pcbRead != IntPtr.Zero) Marshal.WriteInt32(pcbRead, n);
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            buffer.Write(pv, 0, cb);
            if (pcbWritten != IntPtr.Zero) Marshal.WriteInt32(pcbWritten, cb);
        }

        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            long position = buffer.Seek(dlibMove, (SeekOrigin)dwOrigin);
            if (plibNewPosition != IntPtr.Zero) Marshal.WriteInt64(plibNewPosition, position);
        }

        public void SetSize(long libNewSize) { buffer.SetLength(libNewSize); }
        public void Stat(out STATSTG pstatstg, int grfStatFlag) { pstatstg = new STATSTG { type = 2, cbSize = buffer.Length }; }
        public void Commit(int grfCommitFlags) { }
        /// <summary>
        /// CopyTo, Revert, the two region locks and Clone throw NotImplementedException in this
        /// stub. A COM IStream answers each of them with an HRESULT, so code that reaches them
        /// fails differently here.
        /// </summary>
        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) { throw new NotImplementedException(); }
        public void Revert() { throw new NotImplementedException(); }
        public void LockRegion(long libOffset, long cb, int dwLockType) { throw new NotImplementedException(); }
        public void UnlockRegion(long libOffset, long cb, int dwLockType) { throw new NotImplementedException(); }
        public void Clone(out IStream ppstm) { throw new NotImplementedException(); }
    }
}
