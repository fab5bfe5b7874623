/*
 * Runs the gateway path. It makes sure the cdbgwserver process is running, asks it over the
 * cdbgwserver named pipe whether CDB is ready on the device, and runs cdbinstaller.bat if it
 * isn't. Then, unless -detach is given, it sends the launch request. Requests are colon-terminated
 * text fields, and the launch request also carries the zero-terminated argument block from
 * A1DiagCdbLaunchReq. Replies are text lines, and any line starting with Error: counts as failure.
 * cdbgwserver.exe and cdbinstaller.bat are taken from this assembly's directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;

namespace Talvavan.Cdb
{
    public class GWLauncher
    {
        ArgParser argParser;
        public GWLauncher(ArgParser argParserIn)
        {
            argParser = argParserIn;
        }
        /// <summary>
        /// Kills every local process named cdbgwserver.
        /// </summary>
        public void StopGWServer()
        {
            Process[] processes = Process.GetProcessesByName("cdbgwserver");
            foreach (Process process in processes)
            {
                process.Kill();
            }
        }
        public bool IsGWServerRunning()
        {
            Process[] processes = Process.GetProcessesByName("cdbgwserver");
            if (processes.Length > 0)
                return true;
            else
                return false;

        }
        /// <summary>
        /// Tries each candidate in order and returns the directory of the first file that exists,
        /// or . when none does. ExpandEnvironmentVariables leaves an unset variable as its literal
        /// %NAME% text, so such a path is simply not found.
        /// </summary>
        private string GetA1HostPath(string toolsBinDir)
        {
            string[] search_paths = {
                                      toolsBinDir + Path.DirectorySeparatorChar   + "a1\\a1Host.dll",
                                      toolsBinDir + Path.DirectorySeparatorChar + "a1Host.dll",
                                      "%BREWMP_PLATFORM%\\system\\lib\\Win32_Release\\a1Host.dll",
                                      "%BREWMPSDK%\\system\\lib\\Win32_Release\\a1Host.dll",
                                      "%BREWMP_PLATFORM%\\system\\componentservices\\lib\\Win32_Release\\a1Host.dll",
                                      "%BREWMPSDK%\\system\\componentservices\\lib\\Win32_Release\\a1Host.dll"
                                    };

            string wholePathNameToCheck;
            foreach (string path in search_paths)
            {
                wholePathNameToCheck = System.Environment.ExpandEnvironmentVariables(path);
                if (File.Exists(wholePathNameToCheck))
                {
                    return Path.GetDirectoryName(wholePathNameToCheck);
                }
            }
            return ".";
        }
        /// <summary>
        /// Returns right after starting the process, without waiting for it; the pipe Connect in
        /// IsCDBReady does the waiting. The a1Host directory goes at the front of the child's PATH
        /// so that lookups through PATH search it first.
        /// </summary>
        private void StartGWServer()
        {
            Console.WriteLine("Starting cdbgwserver");
            // use directory of this program instead of environment to find cdbgwserver
            string myDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string cdbServerName = myDirectory + Path.DirectorySeparatorChar + "cdbgwserver.exe";
            ProcessStartInfo cdbGWServerStartInfo = new ProcessStartInfo(cdbServerName);
            cdbGWServerStartInfo.WorkingDirectory = myDirectory;
            string a1HostDirectory = GetA1HostPath(myDirectory);
            cdbGWServerStartInfo.EnvironmentVariables["PATH"] = a1HostDirectory + Path.PathSeparator + cdbGWServerStartInfo.EnvironmentVariables["PATH"];
            cdbGWServerStartInfo.UseShellExecute = false;
            cdbGWServerStartInfo.RedirectStandardInput = true;
            cdbGWServerStartInfo.RedirectStandardOutput = true;
            cdbGWServerStartInfo.RedirectStandardError = true;
            cdbGWServerStartInfo.CreateNoWindow = true;
            Process.Start(cdbGWServerStartInfo);
        }
        /// <summary>
        /// The parsed number is used directly as the array index, so -device 1 selects devices[1]
        /// and needs at least two entries. Null, non-numeric, negative or out-of-range input
        /// returns null.
        /// </summary>
        private string GetGatewayDeviceId(string deviceNumString)
        {
            string deviceId = null;
            uint deviceNum;
            if (deviceNumString != null)
            {
                if (UInt32.TryParse(deviceNumString, out deviceNum))
                {
                    string[] devices = argParser.GetGatewayDevices();
                    if (devices != null && devices.Length > deviceNum)
                    {
                        deviceId = devices[deviceNum];
                    }
                }
            }
            return deviceId;
        }

        const string installerCommandLine = " -g usb ";       // gateway GW port
        /// <summary>
        /// Precedence is target, then p, then the device number resolved to an id. With none of
        /// them, only the USB flag is passed. With -p 1234, the arguments end with -p 1234 after
        /// the usb flag.
        /// </summary>
        private string GetCdbInstallerArguments()
        {
            string installerArguments = installerCommandLine;
            string deviceId = null;

            if (argParser["target"] != null)
                installerArguments += " -p " + argParser["target"];
            else if (argParser["p"] != null)
                installerArguments += " -p " + argParser["p"];
            else if ((deviceId = GetGatewayDeviceId(argParser["device"])) != null)
                installerArguments += " -p " + deviceId;
            return installerArguments;
        }

        /// <summary>
        /// Waits up to 60 seconds, draining the installer's output, and kills an installer still
        /// running then. A timeout or any nonzero ExitCode throws.
        /// </summary>
        private void InstallCDB()
        {
            Console.WriteLine("cdblauncher : Installing cdb on device.");
            string cdbDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string cdbInstallerBatFile = cdbDirectory + Path.DirectorySeparatorChar + "cdbinstaller.bat";
            
            if (!File.Exists(cdbInstallerBatFile))
            {
                throw new Exception("Could not find " + cdbInstallerBatFile);
            }

            ProcessStartInfo cdbInstallerStartInfo = new ProcessStartInfo(cdbInstallerBatFile);
            cdbInstallerStartInfo.WorkingDirectory = cdbDirectory;
            cdbInstallerStartInfo.Arguments = GetCdbInstallerArguments();
            cdbInstallerStartInfo.UseShellExecute = false;
            cdbInstallerStartInfo.RedirectStandardInput = true;
            cdbInstallerStartInfo.RedirectStandardOutput = true;
            cdbInstallerStartInfo.RedirectStandardError = true;
            cdbInstallerStartInfo.CreateNoWindow = true;
            using Process cdbInstallerProc = Process.Start(cdbInstallerStartInfo);
            cdbInstallerProc.BeginOutputReadLine();
            cdbInstallerProc.BeginErrorReadLine();
            bool cdbInstallerExited = cdbInstallerProc.WaitForExit(60000);
            if (!cdbInstallerExited)
            {
                cdbInstallerProc.Kill(true);
            }
            // The short-circuit keeps ExitCode from being read on a process that was killed but
            // may not have exited yet, where reading it would throw.
            if (!cdbInstallerExited || cdbInstallerProc.ExitCode != 0)
            {
                throw new Exception("cdb installation failed");
            }
        }

        /// <summary>
        /// Layout is launch, device and tcp, each ended by a colon, followed by the argument block.
        /// With -device 1, -tcp 60891 and -mod hello, the bytes start launch:1:60891: and then hold
        /// CDBLauncher, -mod, hello, -port and GW, each followed by a zero byte.
        /// </summary>
        private MemoryStream BuildLaunchRequest()
        {
            MemoryStream request = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(request);
            AppendField(writer, "launch");
            AppendField(writer, argParser["device"]);     // store device number for any error messages
            AppendField(writer, argParser["tcp"]);
            MemoryStream programArgs = A1DiagCdbLaunchReq.BuildCdbLaunchReq(argParser);
            programArgs.WriteTo(request);
            return request;
        }
        private MemoryStream BuildCheckRequest()
        {
            MemoryStream request = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(request);
            AppendField(writer,"check");
            AppendField(writer, argParser["device"]);
            return request;
        }

        /// <summary>
        /// s must not be null, because ToCharArray is called on it directly. The separator is a
        /// colon, unlike the zero byte used by AppendStr.
        /// </summary>
        private static void AppendField(BinaryWriter msWriter, string s)
        {
            msWriter.Write(s.ToCharArray());
            msWriter.Write((byte)':');
        }
        private bool IsCDBReady()
        {
            // Connect with no timeout waits until the server creates the pipe, which covers a
            // server that was started just before.
            NamedPipeClientStream pipe = new NamedPipeClientStream("cdbgwserver");
            using (pipe)
            {
                pipe.Connect();
                StreamWriter pipeOut = new StreamWriter (pipe);
                StreamReader pipeIn = new StreamReader(pipe);
                MemoryStream checkRequest = BuildCheckRequest();
                // The bytes go straight to the pipe through BaseStream; the StreamWriter is used
                // only for Flush.
                checkRequest.WriteTo(pipeOut.BaseStream);
                pipeOut.Flush();

                // response is possible error followed by result line
                string response = pipeIn.ReadLine();
                if (response.StartsWith("Error:"))
                    return false;
                response = pipeIn.ReadLine();
                if (response.StartsWith("Error:"))
                    return false;
                // success
                return true;
            }
        }

        public void Launch()
        {

            if (!IsGWServerRunning())
            {
                StartGWServer();
            }

            // When CDB isn't ready, only the -device number is checked. If it can't be resolved to
            // an id, the launch ends with a message instead of running the installer. InstallCDB
            // throws on failure, and Main prints that exception's message.
            if(!IsCDBReady())
            {
                if (GetGatewayDeviceId(argParser["device"]) == null)
                {
                    Console.WriteLine("cdblauncher: Could not find gateway device.");
                    return;
                }
                InstallCDB();
            }

            // With -detach, the work ends once CDB is ready or installed, and no launch request is
            // sent.
            if (argParser["detach"] != null)
                return;

            NamedPipeClientStream pipe = new NamedPipeClientStream("cdbgwserver");
            using (pipe)
            {
                pipe.Connect();
                StreamWriter pipeOut = new StreamWriter(pipe);
                StreamReader pipeIn = new StreamReader(pipe);
                MemoryStream launchRequest = BuildLaunchRequest();
                Console.Write("cdblauncher : Sending cdb launch request ... ");
                launchRequest.WriteTo(pipeOut.BaseStream);
                pipeOut.Flush();

                // response is possible error followed by result line
                string response = pipeIn.ReadLine();
                if (response.StartsWith("Error:"))
                    throw new Exception(response);
                response = pipeIn.ReadLine();
                if (response.StartsWith("Error:"))
                    throw new Exception(response);
                Console.WriteLine("Success");
                // print last line from gateway server
                response = pipeIn.ReadLine();
                if (response.StartsWith("Error:"))
                    throw new Exception(response);
                Console.WriteLine("cdbgwserver : {0}", response);
            }
        }
    }
}
