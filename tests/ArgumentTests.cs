/*
 * Runs cdblauncher with help and faulty options and checks what it prints, then drives ArgParser,
 * A1DiagCdbLaunchReq and A1DiagRspParser in this process to check option defaults, the argv the
 * request carries, the start frame's bytes and CRC, and how replies are picked apart.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Talvavan.Cdb.Tests
{
    public class ArgumentTests
    {
        [Theory]
        [InlineData("-help")]
        [InlineData("-?")]
        [InlineData("--help")]
        [InlineData("/help")]
        public void HelpPrintsUsage(string option)
        {
            string output = Running.Launch(new[] { option });
            Assert.Contains("Usage:", output);
            Assert.Contains("cdblauncher -diag <diag_port> [-app <clsid>] -mod <module>", output);
        }

        /// <summary>
        /// The first value of each case is the expected message and the rest are the arguments; a
        /// failing case must stop before anything is sent over a diag port or the gateway server is
        /// started.
        /// </summary>
        [Theory]
        [InlineData("Invalid parameter (Parameter 'bogus')", "-bogus")]
        [InlineData("Parameter requires an argument (Parameter 'mod')", "-mod")]
        [InlineData("Parameter requires an argument (Parameter 'diag')", "-diag", "-mod", "hello")]
        [InlineData("Both '-p' and '-device' options specified.", "-p", "X", "-device", "1", "-mod", "hello")]
        [InlineData("Both '--target' and '--device' options specified.", "-target", "X", "-device", "1", "-mod", "hello")]
        [InlineData("Both diag and gateway options specified.", "-diag", "COM4", "-device", "2", "-mod", "hello")]
        [InlineData("Need to specify the primary module name", "-device", "999", "-tcp", "80")]
        public void BadArgumentsPrintTheirMessageAndSendNothing(string message, params string[] args)
        {
            string output = Running.Launch(args);
            // The expected text has two spaces after the colon.
            Assert.Contains("cdblauncher :  " + message, output);
            Assert.Contains("Try 'cdblauncher -help' for more information", output);
            Assert.DoesNotContain("Sending", output);
            Assert.DoesNotContain("Starting cdbgwserver", output);
        }

        [Fact]
        public void InvalidDeviceAndTcpFallBackToDefaultsAndModLosesItsExtension()
        {
            ArgParser args = new ArgParser("device: tcp: mod: diag: detach");
            TextWriter standardOutput = Console.Out;
            StringWriter console = new StringWriter();
            Console.SetOut(console);
            // Console output is captured only around Parse, so the warnings it prints can be
            // checked below.
            args.Parse(new[] { "-device", "999", "extra", "-tcp", "80", "-mod", "hello.exe" });
            Console.SetOut(standardOutput);

            Assert.Contains("WARNING:Invalid device 999: assuming gateway device 1", console.ToString());
            Assert.Contains("WARNING:Invalid TCP port specified: assuming default TCP port 60891", console.ToString());
            // Device 999 is out of range, and the stored value "0" stands for the gateway device
            // the warning calls 1.
            Assert.Equal("0", args["device"]);
            Assert.Equal("60891", args["tcp"]);
            Assert.Equal(new[] { "extra" }, args.GetRemainingArgs());
            // The argv words are each ended by a NUL; "hello.exe" goes in as "hello", and "-port
            // GW" follows because no diag port was given.
            Assert.Equal("CDBLauncher\0-mod\0hello\0-port\0GW\0", Encoding.ASCII.GetString(A1DiagCdbLaunchReq.BuildCdbLaunchReq(args).ToArray()));
        }

        [Fact]
        public void StartRequestFrameEndsInItsCrcAndFlag()
        {
            ArgParser args = new ArgParser("diag: mod:");
            args.Parse(new[] { "-diag", "COM4", "-mod", "hi" });
            byte[] frame = new A1DiagCdbLaunchReq(args).packetStream.ToArray();

            // 31 bytes: 8 of header (0x384B little-endian, command 3, argv length 20 as four
            // bytes), 20 of argv ("CDBLauncher", "-mod" and "hi", each with its NUL: 12 + 5 + 3),
            // then a 2-byte CRC over the first 28 and the 0x7E flag.
            Assert.Equal(31, frame.Length);
            Assert.Equal(new byte[] { 0x4B, 0x38, 3, 0, 20, 0, 0, 0 }, frame.Take(8));
            Assert.Equal(A1DiagPacket.ComputeCRC(frame, 28), BitConverter.ToUInt16(frame, 28));
            Assert.Equal(0x7E, frame[30]);
            // 0x906E is the well-known check value of the X.25 CRC over the ASCII digits 1 to 9.
            Assert.Equal(0x906E, A1DiagPacket.ComputeCRC(Encoding.ASCII.GetBytes("123456789"), 9));
        }

        [Fact]
        public void ParserTakesOnlyTheAskedCommandUnderTheDiagHeader()
        {
            // The reply holds the header, command 3 and errno 2 as a little-endian Int32.
            byte[] reply = { 0x4B, 0x38, 3, 0, 2, 0, 0, 0 };
            Assert.Equal(2, ((A1DiagStartProgramRsp)A1DiagRspParser.GetRsp(3, new MemoryStream(reply))).errno);
            // The same bytes give null when command 1 is asked for, and again once the header
            // becomes 0x384C.
            Assert.Null(A1DiagRspParser.GetRsp(1, new MemoryStream(reply)));
            reply[0] = 0x4C;
            Assert.Null(A1DiagRspParser.GetRsp(3, new MemoryStream(reply)));
        }
    }
}
