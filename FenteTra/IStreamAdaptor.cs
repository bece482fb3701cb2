/*
 * Presents a COM IStream as a .NET Stream by passing each Stream call to the matching IStream
 * method. Read and Seek get their results back through small blocks of COM task memory that the
 * IStream fills and the method then frees. Position and Length come from Seek and Stat. Buffers
 * with a nonzero offset go through a temporary array, because the IStream calls take no offset.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Melmeto.Managed.Helpers
{
    // A System.IO.Stream over a COM IStream. The caller releases the COM stream.
    public class IStreamAdaptor : Stream
    {
        System.Runtime.InteropServices.ComTypes.IStream m_Stream;

        public IStreamAdaptor(System.Runtime.InteropServices.ComTypes.IStream stream)
        {
            m_Stream = stream;
        }

        /// <summary>
        /// All three report true without asking the IStream, so what the IStream allows shows only
        /// when a call is made.
        /// </summary>
        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override long Length
        {
            get
            {
                System.Runtime.InteropServices.ComTypes.STATSTG stat;
                m_Stream.Stat(out stat, 1); // STATFLAG_NONAME
                return stat.cbSize;
            }
        }

        public override long Position
        {
            // Seeking zero bytes from the current position returns that position without moving
            // it.
            get { return Seek(0, SeekOrigin.Current); }
            set { Seek(value, SeekOrigin.Begin); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // IStream.Read fills from index zero, so with a nonzero offset the bytes go into a
            // temporary array of count bytes, and only the bytes actually read are then copied to
            // buffer at offset.
            byte[] data = (offset == 0) ? buffer : new byte[count];
            // The block is freed in finally, so it is released even when the IStream call throws.
            IntPtr pcbRead = Marshal.AllocCoTaskMem(sizeof(int));
            try
            {
                m_Stream.Read(data, count, pcbRead);
                int read = Marshal.ReadInt32(pcbRead);
                if (data != buffer)
                {
                    Array.Copy(data, 0, buffer, offset, read);
                }
                return read;
            }
            finally
            {
                Marshal.FreeCoTaskMem(pcbRead);
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            byte[] data = buffer;
            if (offset != 0)
            {
                data = new byte[count];
                Array.Copy(buffer, offset, data, 0, count);
            }
            // IntPtr.Zero asks for no written count, so a short write is not reported here.
            m_Stream.Write(data, count, IntPtr.Zero);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            IntPtr plibNewPosition = Marshal.AllocCoTaskMem(sizeof(long));
            try
            {
                // The cast works because SeekOrigin's Begin, Current and End have the values 0, 1
                // and 2, which IStream uses for STREAM_SEEK_SET, STREAM_SEEK_CUR and
                // STREAM_SEEK_END.
                m_Stream.Seek(offset, (int)origin, plibNewPosition);
                return Marshal.ReadInt64(plibNewPosition);
            }
            finally
            {
                Marshal.FreeCoTaskMem(plibNewPosition);
            }
        }

        public override void SetLength(long value)
        {
            m_Stream.SetSize(value);
        }

        public override void Flush()
        {
            m_Stream.Commit(0); // STGC_DEFAULT
        }
    }
}
