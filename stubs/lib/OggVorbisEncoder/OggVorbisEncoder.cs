// Replacement for the .NET "OggVorbisEncoder" library (not served): the classes AudioCore's Ogg export calls
// (VorbisInfo, OggStream, HeaderPacketBuilder, Comments, ProcessingState, OggPacket, OggPage), written from
// those callers. They hand on to Debian's libvorbisenc.so.2 / libvorbis.so.0 / libogg.so.0 through P/Invoke,
// so the file written is real Ogg Vorbis (packages libvorbisenc2, libvorbis0a, libogg0).
using System;
using System.Runtime.InteropServices;

namespace OggVorbisEncoder
{
    internal static class Native
    {
        private const string Ogg = "libogg.so.0";
        private const string Vorbis = "libvorbis.so.0";
        private const string VorbisEnc = "libvorbisenc.so.2";

        // Generous sizes for the opaque native structs (all are smaller than this on LP64).
        internal const int StateSize = 4096;

        [StructLayout(LayoutKind.Sequential)]
        internal struct ogg_packet
        {
            public IntPtr packet;
            public nint bytes;
            public nint b_o_s;
            public nint e_o_s;
            public long granulepos;
            public long packetno;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct ogg_page
        {
            public IntPtr header;
            public nint header_len;
            public IntPtr body;
            public nint body_len;
        }

        internal static IntPtr Alloc()
        {
            IntPtr p = Marshal.AllocHGlobal(StateSize);
            unsafe { new Span<byte>((void*)p, StateSize).Clear(); }
            return p;
        }

        [DllImport(Ogg)] internal static extern int ogg_stream_init(IntPtr os, int serialno);
        [DllImport(Ogg)] internal static extern int ogg_stream_packetin(IntPtr os, ref ogg_packet op);
        [DllImport(Ogg)] internal static extern int ogg_stream_pageout(IntPtr os, out ogg_page og);
        [DllImport(Ogg)] internal static extern int ogg_stream_flush(IntPtr os, out ogg_page og);
        [DllImport(Ogg)] internal static extern int ogg_stream_clear(IntPtr os);
        [DllImport(Ogg)] internal static extern int ogg_page_eos(ref ogg_page og);
        [DllImport(Ogg)] internal static extern void ogg_packet_clear(ref ogg_packet op);

        [DllImport(Vorbis)] internal static extern void vorbis_info_init(IntPtr vi);
        [DllImport(Vorbis)] internal static extern void vorbis_info_clear(IntPtr vi);
        [DllImport(Vorbis)] internal static extern void vorbis_comment_init(IntPtr vc);
        [DllImport(Vorbis)] internal static extern void vorbis_comment_add_tag(IntPtr vc, [MarshalAs(UnmanagedType.LPUTF8Str)] string tag, [MarshalAs(UnmanagedType.LPUTF8Str)] string contents);
        [DllImport(Vorbis)] internal static extern void vorbis_comment_clear(IntPtr vc);
        [DllImport(Vorbis)] internal static extern int vorbis_commentheader_out(IntPtr vc, out ogg_packet op);
        [DllImport(Vorbis)] internal static extern int vorbis_analysis_init(IntPtr vd, IntPtr vi);
        [DllImport(Vorbis)] internal static extern int vorbis_block_init(IntPtr vd, IntPtr vb);
        [DllImport(Vorbis)] internal static extern int vorbis_block_clear(IntPtr vb);
        [DllImport(Vorbis)] internal static extern void vorbis_dsp_clear(IntPtr vd);
        [DllImport(Vorbis)] internal static extern int vorbis_analysis_headerout(IntPtr vd, IntPtr vc, out ogg_packet op, out ogg_packet op_comm, out ogg_packet op_code);
        [DllImport(Vorbis)] internal static extern IntPtr vorbis_analysis_buffer(IntPtr vd, int vals);
        [DllImport(Vorbis)] internal static extern int vorbis_analysis_wrote(IntPtr vd, int vals);
        [DllImport(Vorbis)] internal static extern int vorbis_analysis_blockout(IntPtr vd, IntPtr vb);
        [DllImport(Vorbis)] internal static extern int vorbis_analysis(IntPtr vb, IntPtr op);
        [DllImport(Vorbis)] internal static extern int vorbis_bitrate_addblock(IntPtr vb);
        [DllImport(Vorbis)] internal static extern int vorbis_bitrate_flushpacket(IntPtr vd, out ogg_packet op);

        [DllImport(VorbisEnc)] internal static extern int vorbis_encode_init_vbr(IntPtr vi, nint channels, nint rate, float base_quality);

        internal static OggPacket ToManaged(in ogg_packet op)
        {
            var data = new byte[(int)op.bytes];
            if (data.Length > 0)
                Marshal.Copy(op.packet, data, 0, data.Length);
            return new OggPacket(data, op.b_o_s != 0, op.e_o_s != 0, op.granulepos, op.packetno);
        }
    }

    /// <summary>One Vorbis/Ogg packet, copied out of native memory.</summary>
    public class OggPacket
    {
        public byte[] PacketData { get; }
        public bool BeginningOfStream { get; }
        public bool EndOfStream { get; }
        public long GranulePosition { get; }
        public long PacketNumber { get; }

        public OggPacket(byte[] packetData, bool beginningOfStream, bool endOfStream, long granulePosition, long packetNumber)
        {
            PacketData = packetData;
            BeginningOfStream = beginningOfStream;
            EndOfStream = endOfStream;
            GranulePosition = granulePosition;
            PacketNumber = packetNumber;
        }
    }

    /// <summary>One Ogg page: header and body bytes, ready to be written out.</summary>
    public class OggPage
    {
        public byte[] Header { get; }
        public byte[] Body { get; }

        public OggPage(byte[] header, byte[] body)
        {
            Header = header;
            Body = body;
        }
    }

    /// <summary>Encoder settings and the native Vorbis analysis state of one stream.</summary>
    public class VorbisInfo
    {
        internal IntPtr Info;
        internal IntPtr Dsp;
        internal IntPtr Block;
        internal OggPacket[] Headers;

        public int Channels { get; private set; }
        public int SampleRate { get; private set; }

        private VorbisInfo() { }

        public static VorbisInfo InitVariableBitRate(int channels, int sampleRate, float baseQuality)
        {
            var info = new VorbisInfo { Channels = channels, SampleRate = sampleRate, Info = Native.Alloc() };
            Native.vorbis_info_init(info.Info);
            int ret = Native.vorbis_encode_init_vbr(info.Info, channels, sampleRate, baseQuality);
            if (ret != 0)
                throw new InvalidOperationException("vorbis_encode_init_vbr failed: " + ret);

            info.Dsp = Native.Alloc();
            info.Block = Native.Alloc();
            Native.vorbis_analysis_init(info.Dsp, info.Info);
            Native.vorbis_block_init(info.Dsp, info.Block);
            return info;
        }

        internal OggPacket[] GetHeaders()
        {
            if (Headers == null)
            {
                IntPtr emptyComment = Native.Alloc();
                try
                {
                    Native.vorbis_comment_init(emptyComment);
                    Native.vorbis_analysis_headerout(Dsp, emptyComment, out var op, out var opComm, out var opCode);
                    Headers = new[] { Native.ToManaged(op), Native.ToManaged(opComm), Native.ToManaged(opCode) };
                    Native.vorbis_comment_clear(emptyComment);
                }
                finally
                {
                    Marshal.FreeHGlobal(emptyComment);
                }
            }
            return Headers;
        }

        ~VorbisInfo()
        {
            if (Block != IntPtr.Zero) { Native.vorbis_block_clear(Block); Marshal.FreeHGlobal(Block); }
            if (Dsp != IntPtr.Zero) { Native.vorbis_dsp_clear(Dsp); Marshal.FreeHGlobal(Dsp); }
            if (Info != IntPtr.Zero) { Native.vorbis_info_clear(Info); Marshal.FreeHGlobal(Info); }
        }
    }

    /// <summary>User comments (tags) written into the comment header.</summary>
    public class Comments
    {
        internal readonly IntPtr Handle;

        public Comments()
        {
            Handle = Native.Alloc();
            Native.vorbis_comment_init(Handle);
        }

        public void AddTag(string tag, string contents)
        {
            Native.vorbis_comment_add_tag(Handle, tag, contents);
        }

        ~Comments()
        {
            Native.vorbis_comment_clear(Handle);
            Marshal.FreeHGlobal(Handle);
        }
    }

    /// <summary>Builds the three Vorbis header packets (identification, comment, setup/books).</summary>
    public class HeaderPacketBuilder
    {
        public OggPacket BuildInfoPacket(VorbisInfo info) => info.GetHeaders()[0];

        public OggPacket BuildCommentsPacket(Comments comments)
        {
            Native.vorbis_commentheader_out(comments.Handle, out var op);
            var packet = Native.ToManaged(op);
            Native.ogg_packet_clear(ref op);
            return packet;
        }

        public OggPacket BuildBooksPacket(VorbisInfo info) => info.GetHeaders()[2];
    }

    /// <summary>The Vorbis analysis of float PCM into audio packets.</summary>
    public class ProcessingState
    {
        private readonly VorbisInfo info;
        private bool endOfStreamWritten;

        private ProcessingState(VorbisInfo info)
        {
            this.info = info;
        }

        public static ProcessingState Create(VorbisInfo info) => new ProcessingState(info);

        public void WriteData(float[][] data, int length)
        {
            if (length <= 0)
                return;
            IntPtr buffers = Native.vorbis_analysis_buffer(info.Dsp, length);
            for (int ch = 0; ch < info.Channels; ch++)
            {
                IntPtr channel = Marshal.ReadIntPtr(buffers, ch * IntPtr.Size);
                Marshal.Copy(data[ch], 0, channel, length);
            }
            Native.vorbis_analysis_wrote(info.Dsp, length);
        }

        public void WriteEndOfStream()
        {
            if (endOfStreamWritten)
                return;
            endOfStreamWritten = true;
            Native.vorbis_analysis_wrote(info.Dsp, 0);
        }

        public bool PacketOut(out OggPacket packet)
        {
            Native.ogg_packet op;
            if (Native.vorbis_bitrate_flushpacket(info.Dsp, out op) == 1)
            {
                packet = Native.ToManaged(op);
                return true;
            }

            while (Native.vorbis_analysis_blockout(info.Dsp, info.Block) == 1)
            {
                Native.vorbis_analysis(info.Block, IntPtr.Zero);
                Native.vorbis_bitrate_addblock(info.Block);
                if (Native.vorbis_bitrate_flushpacket(info.Dsp, out op) == 1)
                {
                    packet = Native.ToManaged(op);
                    return true;
                }
            }

            packet = null;
            return false;
        }
    }

    /// <summary>An Ogg logical bitstream: packets in, pages out.</summary>
    public class OggStream
    {
        private readonly IntPtr state;

        /// <summary>True once the page that ends the stream has been taken out.</summary>
        public bool Finished { get; private set; }

        public OggStream(int serialNumber)
        {
            state = Native.Alloc();
            Native.ogg_stream_init(state, serialNumber);
        }

        public unsafe void PacketIn(OggPacket packet)
        {
            fixed (byte* data = packet.PacketData)
            {
                var op = new Native.ogg_packet
                {
                    packet = (IntPtr)data,
                    bytes = packet.PacketData.Length,
                    b_o_s = packet.BeginningOfStream ? 1 : 0,
                    e_o_s = packet.EndOfStream ? 1 : 0,
                    granulepos = packet.GranulePosition,
                    packetno = packet.PacketNumber
                };
                Native.ogg_stream_packetin(state, ref op);
            }
        }

        public bool PageOut(out OggPage page, bool force)
        {
            Native.ogg_page og;
            int result = force ? Native.ogg_stream_flush(state, out og) : Native.ogg_stream_pageout(state, out og);
            if (result == 0)
            {
                page = null;
                return false;
            }

            var header = new byte[(int)og.header_len];
            var body = new byte[(int)og.body_len];
            Marshal.Copy(og.header, header, 0, header.Length);
            if (body.Length > 0)
                Marshal.Copy(og.body, body, 0, body.Length);
            page = new OggPage(header, body);

            if (Native.ogg_page_eos(ref og) != 0)
                Finished = true;
            return true;
        }

        ~OggStream()
        {
            Native.ogg_stream_clear(state);
            Marshal.FreeHGlobal(state);
        }
    }
}
