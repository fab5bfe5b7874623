using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

namespace Talvavan.Cdb.Tests
{
    public class DiagTests
    {
        /// <summary>
        /// The first value is cdbdevice's arguments after its port: an optional delay and the names
        /// it holds.
        /// </summary>
        [Theory]
        [InlineData("CDBLauncher hello", "-noqpst -mod hello", "Waiting for hello module to load ... Success.")]
        [InlineData("-delay 300 CDBLauncher hello", "-noqpst -mod hello -prog hello", "Waiting for hello program to end ... Success.")]
        [InlineData("CDBLauncher", "-noqpst -mod hello", "Waiting for hello module to load ... Error : CDBLauncher program returned error 2.")]
        [InlineData("hello", "-noqpst -mod hello", "Sending cdb launch request ... Error : Device returned error code 2.")]
        [InlineData("-delay 300 hello", "-mod hello", "Sending cdb launch request ... Error : Device returned error code 2.")]
        public void LaunchReportsWhatTheDeviceAnswers(string device, string args, string expected)
        {
            using (DiagLine line = new DiagLine(device.Split(' ')))
            using (Running launcher = line.Start(args))
            {
                Assert.Contains("cdblauncher : " + expected, launcher.Finish());
                // The device shows the argv it got, which is the launcher's arguments with -noqpst
                // left out, after "CDBLauncher".
                line.Device.WaitFor("argv: CDBLauncher " + args.Replace("-noqpst ", ""));
            }
        }

        [Fact]
        public void LaunchThroughAtlasServerRegistersItsClientWhileItRuns()
        {
            using (DiagLine line = new DiagLine("CDBLauncher", "hello"))
            using (Running launcher = line.Start("-mod hello.exe"))
            {
                launcher.WaitFor("cdblauncher : Sending cdb launch request ... Success.");
                Assert.Equal("cdblauncher " + System.Environment.MachineName + " " + launcher.Process.Id, File.ReadAllText(line.Clients.Single()).Trim());
                Assert.Contains("cdblauncher : Waiting for hello module to load ... Success.", launcher.Finish());
                Assert.Empty(line.Clients);
            }
        }

        [Fact]
        public void SilentDeviceGetsNoResponseAfterThirtyPercentOfTimeout()
        {
            using (DiagLine line = new DiagLine())
            using (Running launcher = line.Start("-noqpst -timeout 10 -mod hello"))
            {
                Stopwatch waited = Stopwatch.StartNew();
                Assert.EndsWith("Sending cdb launch request ... Error : No response from device\n", launcher.Finish());
                // The timeout is 10 s, so 30 percent is 3 s, and the window starts at 2.8 s to
                // allow for timer slack.
                Assert.InRange(waited.ElapsedMilliseconds, 2800, 6000);
            }
        }

        [Theory]
        [InlineData("-noqpst")]
        [InlineData]
        public void MissingPortPrintsOnlyItsError(params string[] transport)
        {
            // The expected message shows the port without the backslash written before it.
            string output = Running.Launch(new[] { "-diag", "\\/no/such/port", "-mod", "hello" }.Concat(transport).ToArray());
            Assert.Equal("cdblauncher :  Access to the port '/no/such/port' is denied.", output.Trim());
        }

        [DllImport("libc", EntryPoint = "kill")]
        static extern int Kill(int pid, int signal);

        [Fact]
        public void CtrlCWhileWaitingUnregistersAndExitsWithOne()
        {
            using (DiagLine line = new DiagLine())
            using (Running launcher = line.Start("-mod hello"))
            {
                launcher.WaitFor("Sending cdb launch request ... ");
                Assert.Single(line.Clients);
                // Signal 2 is SIGINT, the signal Ctrl-C sends.
                Assert.Equal(0, Kill(launcher.Process.Id, 2));
                Assert.Contains("Exiting", launcher.Finish());
                Assert.Equal(1, launcher.Process.ExitCode);
                Assert.Empty(line.Clients);
            }
        }
    }
}
