using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Talvavan.Cdb.Tests
{
    public class GatewayTests : IDisposable
    {
        /// <summary>
        /// Device option 1 is the first id and 2 the second; the launcher sends them numbered from
        /// 0.
        /// </summary>
        const string Devices = "351602000503340 351602000503341";
        readonly GWLauncher gateway = new GWLauncher(null);

        /// <summary>
        /// No server runs, cdb is installed nowhere and the server's log is empty.
        /// </summary>
        public GatewayTests()
        {
            StopServer();
            foreach (string file in Directory.GetFiles(Running.Folder, "cdb_installed_*"))
            {
                File.Delete(file);
            }
            File.Delete(Log);
        }

        public void Dispose()
        {
            StopServer();
        }

        static string Log => Path.Combine(Running.Folder, "cdbgwserver.log");
        static string Installed => Path.Combine(Running.Folder, "cdb_installed_351602000503340");

        static string Launch(params string[] args)
        {
            return Running.Launch(args, ("GW_DEVICES", Devices));
        }

        void StopServer()
        {
            gateway.StopGWServer();
            // Polls for up to 10 s until IsGWServerRunning turns false, and fails the test if it
            // does not.
            Running.Until(() => !gateway.IsGWServerRunning(), 10000, () => "cdbgwserver still runs");
        }

        [Fact]
        public void LaunchStartsServerInstallsCdbOnceAndSendsArgv()
        {
            // "-device 2" reaches the server as device 1, as the log line below shows.
            string first = Launch("-device", "2", "-tcp", "60900", "-mod", "hello");
            Assert.Contains("Starting cdbgwserver", first);
            Assert.Contains("cdblauncher : Installing cdb on device.", first);
            Assert.Contains("cdblauncher : Sending cdb launch request ... Success\ncdbgwserver : cdb is listening for the debugger on 127.0.0.1:60900", first);
            Assert.Contains("launch:1:60900:CDBLauncher -mod hello -port GW", File.ReadAllText(Log));

            // The second run finds the server already running and the marker in place, so it
            // neither starts the server nor installs cdb.
            string second = Launch("-device", "2", "-tcp", "60900", "-mod", "hello");
            Assert.DoesNotContain("Starting cdbgwserver", second);
            Assert.DoesNotContain("Installing", second);
            Assert.Contains("Sending cdb launch request ... Success", second);
        }

        [Fact]
        public void DeviceIdFindsItsNumberInTheGatewayList()
        {
            Assert.Contains("Sending cdb launch request ... Success", Launch("-p", "351602000503341", "-mod", "hello"));
            Assert.Contains("Sending cdb launch request ... Success", Launch("-target", "351602000503341", "-mod", "hello"));
            // 351602000503341 is the second id, so both launches went out as device 1.
            Assert.DoesNotContain("launch:0:", File.ReadAllText(Log));
            // The unknown id and the out-of-range number produce differently formatted messages.
            Assert.Contains("cdblauncher :  Could not find gateway device : 351602000503349", Launch("-p", "351602000503349", "-mod", "hello"));
            Assert.Contains("cdblauncher: Could not find gateway device.", Launch("-device", "3", "-mod", "hello"));
        }

        [Fact]
        public void DetachMakesCdbReadyAndLaunchesNothing()
        {
            string output = Launch("-detach");
            Assert.DoesNotContain("Sending", output);
            Assert.True(File.Exists(Installed));
            Assert.True(gateway.IsGWServerRunning());
            Assert.DoesNotContain("launch:", File.ReadAllText(Log));
        }

        [Fact]
        public void InstallerOutputIsDrainedAndASlowInstallerIsStopped()
        {
            // The output is passed as the assert message so that a failed install shows it.
            string verbose = Running.Launch(new[] { "-detach" }, ("GW_DEVICES", Devices), ("GW_INSTALL_PROGRESS", "5000"));
            Assert.True(File.Exists(Installed), verbose);
            File.Delete(Installed);

            // With GW_INSTALL_SECONDS at 62 the launcher reports failure; the marker is still
            // absent 4 s later, which shows the installer was stopped and not left running to
            // finish.
            string slow = Running.Launch(new[] { "-detach" }, ("GW_DEVICES", Devices), ("GW_INSTALL_SECONDS", "62"));
            Assert.Contains("cdblauncher :  cdb installation failed", slow);
            System.Threading.Thread.Sleep(4000);
            Assert.False(File.Exists(Installed));
        }

        [Fact]
        public void ServerErrorLineEndsTheLaunch()
        {
            // Port 0 lets the system pick a free port, and holding it makes the server's listen on
            // that port fail.
            TcpListener taken = new TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            string port = ((IPEndPoint)taken.LocalEndpoint).Port.ToString();
            string output = Launch("-tcp", port, "-mod", "hello");
            taken.Stop();
            Assert.Contains("cdblauncher :  Error: cannot listen on 127.0.0.1:" + port, output);
        }

        [Fact]
        public void StopGWServerEndsTheRunningServer()
        {
            Launch("-detach");
            Assert.True(gateway.IsGWServerRunning());
            StopServer();
        }
    }
}
