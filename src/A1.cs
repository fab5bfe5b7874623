/*
 * Builds and parses the binary diagnostic packets used to start a program on the target and poll
 * its status. A request subclass calls StartFrame, writes its body and calls EndFrame, all into
 * one MemoryStream that a DiagPort sends through packetStream. Received bytes go to
 * A1DiagRspParser.GetRsp, which checks the header and builds the response type for the expected
 * command. BuildCdbLaunchReq's argument block is also sent by GWLauncher.
 */
using System;
using System.IO;

namespace Talvavan.Cdb
{
    // Packet 
    internal class A1DiagReq : A1DiagPacket
    {
        protected MemoryStream packetMemoryStream;
        protected BinaryWriter packetWriter;
        /// <summary>
        /// Only allocates the buffer. Subclasses must call StartFrame, write any body and then call
        /// EndFrame, in that order, before packetStream is sent.
        /// </summary>
        public A1DiagReq(UInt16 subsys_cmd)
            : base(subsys_cmd)
        {
            packetMemoryStream = new MemoryStream();
            packetWriter = new BinaryWriter(packetMemoryStream);
        }

        /// <summary>
        /// Frame header: DSM_DIAG, the same value the parser checks, then the command.
        /// BinaryWriter writes both little-endian.
        /// </summary>
        protected void StartFrame()
        {
            packetWriter.Write(A1DiagRspParser.DSM_DIAG);
            packetWriter.Write(subsys_cmd);
        }

        /// <summary>
        /// Must run last. The CRC covers every byte written so far, header and body included, and
        /// the frame flag follows it. Length is passed because GetBuffer returns the whole backing
        /// array, which can be longer than the data.
        /// </summary>
        protected void EndFrame()
        {
            UInt16 crc = ComputeCRC(packetMemoryStream.GetBuffer(), packetMemoryStream.Length);
            packetWriter.Write(crc);
            packetWriter.Write(BareDiagPort.HDLC_FRAME_FLAG);
        }
        public MemoryStream packetStream { get { return packetMemoryStream; } }
    }


    internal class A1DiagRsp : A1DiagPacket
    {
        public A1DiagRsp(UInt16 subsys_cmd)
            : base(subsys_cmd)
        {
        }
    }

    // Start Program 
    internal class A1DiagStartProgramReq : A1DiagReq
    {
        public const UInt16 A1_START_PROGRAM_ARGS_CMD = 3;

        protected A1DiagStartProgramReq()
            : base(A1_START_PROGRAM_ARGS_CMD)
        {
        }

        /// <summary>
        /// Body after the header is a UInt32 byte count and then the argument bytes. A 30-byte
        /// argument block gives a frame of 2 + 2 + 4 + 30 bytes, then the CRC and the flag.
        /// </summary>
        protected void Initialize(MemoryStream programArgsMemoryStream)
        {
            StartFrame();

            packetWriter.Write((UInt32)programArgsMemoryStream.Length);
            programArgsMemoryStream.WriteTo(packetMemoryStream);

            EndFrame();
        }
    }

    internal class A1DiagCdbLaunchReq : A1DiagStartProgramReq
    {
        /// <summary>
        /// The order is fixed: the program name, then each option that is present as a flag string
        /// followed by its value, and a -port GW pair whenever a device is given. With -mod hello
        /// and -device 1 the block is CDBLauncher, -mod, hello, -port and GW, each followed by a
        /// zero byte.
        /// </summary>
        public static MemoryStream BuildCdbLaunchReq(ArgParser args)
        {
            MemoryStream msProgArgs = new MemoryStream();
            BinaryWriter msWriter = new BinaryWriter(msProgArgs);

            // using zero terminated strings to specify argv[] for starting up program on target.
            AppendStr(msWriter, "CDBLauncher");
            if(args["mod"] != null)
            {
                AppendStr(msWriter, "-mod");
                AppendStr(msWriter, args["mod"]);
            }
            if(args["proc"] != null)
            {
                AppendStr(msWriter, "-proc");
                AppendStr(msWriter, args["proc"]);
            }
            if (args["app"] != null)
            {
                AppendStr(msWriter, "-app");
                AppendStr(msWriter, args["app"]);
            }
            if(args["prog"] != null)
            {
                AppendStr(msWriter, "-prog");
                AppendStr(msWriter, args["prog"]);
            }
            // check for gateway
            if(args["device"] != null)
            {
                AppendStr(msWriter, "-port");
                AppendStr(msWriter, "GW");
            }
            return msProgArgs;
        }
        public A1DiagCdbLaunchReq(ArgParser args)
        {
            Initialize(BuildCdbLaunchReq(args));
        }
        /// <summary>
        /// BinaryWriter encodes the characters in its default UTF-8, so ASCII text takes one byte
        /// per character. The zero byte ends the string.
        /// </summary>
        private static void AppendStr(BinaryWriter msWriter, string s)
        {
            msWriter.Write(s.ToCharArray());
            msWriter.Write((byte)0);
        }
    }

    internal class A1DiagStartProgramRsp : A1DiagRsp
    {
        public readonly int errno;

        public A1DiagStartProgramRsp(MemoryStream ms, BinaryReader reader)
            : base(A1DiagStartProgramReq.A1_START_PROGRAM_ARGS_CMD)
        {
            // Read directly after the four header bytes that GetRsp has already consumed.
            // StartProgram treats any nonzero value as failure.
            errno = reader.ReadInt32();
        }
    }

    // Get Program Status
    internal class A1DiagGetProgramStatusReq : A1DiagReq
    {
        public const UInt16 A1_GET_PROGRAM_STATUS_CMD = 1;

        public A1DiagGetProgramStatusReq()
            : base(A1_GET_PROGRAM_STATUS_CMD)
        {
            StartFrame();
            EndFrame();

        }
    }

    internal class A1DiagGetProgramStatusRsp : A1DiagRsp
    {
        public const int A1_PROGRAM_DONE = 0;
        public const int A1_PROGRAM_BUSY = 1;

        public readonly int progstate;
        public readonly int errno;

        public A1DiagGetProgramStatusRsp(MemoryStream ms, BinaryReader reader)
            : base(A1DiagGetProgramStatusReq.A1_GET_PROGRAM_STATUS_CMD)
        {
            // Read after the header in this order: progstate, then errno. Each is a little-endian
            // Int32.
            progstate = reader.ReadInt32();
            errno = reader.ReadInt32();
        }
    }


    // response parser

    internal static class A1DiagRspParser
    {
        internal const UInt16 DSM_DIAG = 0x384B;

        /// <summary>
        /// Rewinds the stream, so the caller's position doesn't matter. Returns null when the first
        /// word isn't DSM_DIAG, when the command differs from cmd, or when cmd has no response
        /// type. A stream too short for a field makes BinaryReader throw EndOfStreamException.
        /// </summary>
        public static A1DiagRsp GetRsp(UInt16 cmd, MemoryStream ms)
        {
            BinaryReader reader = new BinaryReader(ms);
            ms.Position = 0;

            UInt16 diagcmd = reader.ReadUInt16();
            A1DiagRsp rsp = null;
            if (diagcmd != DSM_DIAG)
            {
                return rsp;
            }

            UInt16 msgcmd = reader.ReadUInt16();
            if (msgcmd != cmd)
            {
                return rsp;
            }

            switch (cmd)
            {
                case A1DiagStartProgramReq.A1_START_PROGRAM_ARGS_CMD:
                    rsp = new A1DiagStartProgramRsp(ms, reader);
                    break;
                case A1DiagGetProgramStatusReq.A1_GET_PROGRAM_STATUS_CMD:
                    rsp = new A1DiagGetProgramStatusRsp(ms, reader);
                    break;
                default:
                    // Not supported response type
                    break;
            }
            return rsp;
        }
    }
}
