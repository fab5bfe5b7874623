// Stand-in for the target device on a DIAG serial port (one end of a socat pseudo-terminal pair).
// Usage: cdbdevice <port> [-delay <ms>] <name> ...   the names of the programs and modules it holds.
// It answers frames with the 0x384B header and a good CRC: start program (3) with errno 0 when
// argv[0] is one of the names, else 2; program status (1) with BUSY for the first two polls after a
// start, then DONE with errno 0 when the -prog (else -mod) value is one of the names, else 2.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace Talvavan.Cdb
{
    internal static class Device
    {
        const UInt16 DSM_DIAG = 0x384B;
        const UInt16 GET_PROGRAM_STATUS_CMD = 1;
        const UInt16 START_PROGRAM_ARGS_CMD = 3;
        const byte FRAME_FLAG = 0x7E;

        static HashSet<string> names;
        static string awaited;
        static int polls;

        static void Main(string[] args)
        {
            int delay = 0;
            int firstName = 1;
            if (args.Length > 2 && args[1] == "-delay")
            {
                delay = int.Parse(args[2]);
                firstName = 3;
            }
            names = new HashSet<string>(args[firstName..]);

            SerialPort port = new SerialPort(args[0], 115200);
            port.ReadTimeout = 200;
            port.Open();
            Console.WriteLine("device on {0} holds: {1}", args[0], string.Join(" ", names));

            MemoryStream frame = new MemoryStream();
            while (true)
            {
                int data;
                try
                {
                    data = port.ReadByte();
                }
                catch (TimeoutException)
                {
                    frame.SetLength(0);     // a frame that never checked out gets no answer
                    continue;
                }
                frame.WriteByte((byte)data);
                // 0x7E may stand inside a CRC, so a frame ends at the first flag where its CRC holds.
                if (data != FRAME_FLAG || !IsWholeFrame(frame))
                {
                    continue;
                }
                MemoryStream reply = Answer(new BinaryReader(new MemoryStream(frame.ToArray())));
                frame.SetLength(0);
                if (reply != null)
                {
                    Thread.Sleep(delay);
                    port.Write(reply.GetBuffer(), 0, (int)reply.Length);
                }
            }
        }

        static bool IsWholeFrame(MemoryStream frame)
        {
            byte[] bytes = frame.GetBuffer();
            long crcAt = frame.Length - 3;
            return crcAt >= 4 && BitConverter.ToUInt16(bytes, 0) == DSM_DIAG
                && BitConverter.ToUInt16(bytes, (int)crcAt) == A1DiagPacket.ComputeCRC(bytes, crcAt);
        }

        static MemoryStream Answer(BinaryReader request)
        {
            request.ReadUInt16();
            UInt16 cmd = request.ReadUInt16();
            if (cmd == START_PROGRAM_ARGS_CMD)
            {
                string argv = Encoding.UTF8.GetString(request.ReadBytes((int)request.ReadUInt32()));
                string[] words = argv.TrimEnd('\0').Split('\0');
                Console.WriteLine("argv: {0}", string.Join(" ", words));
                int errno = names.Contains(words[0]) ? 0 : 2;
                if (errno == 0)
                {
                    int prog = Array.IndexOf(words, "-prog");
                    int mod = Array.IndexOf(words, "-mod");
                    awaited = prog >= 0 ? words[prog + 1] : mod >= 0 ? words[mod + 1] : null;
                    polls = 0;
                }
                return Reply(cmd, errno);
            }
            if (cmd == GET_PROGRAM_STATUS_CMD)
            {
                const int DONE = 0, BUSY = 1;
                if (++polls <= 2)
                {
                    return Reply(cmd, BUSY, 0);
                }
                return Reply(cmd, DONE, awaited != null && names.Contains(awaited) ? 0 : 2);
            }
            return null;
        }

        static MemoryStream Reply(UInt16 cmd, params int[] fields)
        {
            MemoryStream reply = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(reply);
            writer.Write(DSM_DIAG);
            writer.Write(cmd);
            foreach (int field in fields)
            {
                writer.Write(field);
            }
            writer.Write(A1DiagPacket.ComputeCRC(reply.GetBuffer(), reply.Length));
            writer.Write(FRAME_FLAG);
            return reply;
        }
    }
}
