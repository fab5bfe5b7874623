// Stand-in for the gateway server cdbgwserver, on the named pipe "cdbgwserver". The attached
// gateway devices are the ids in GW_DEVICES (numbered from 0, as the launcher sends them); cdb is
// installed on a device when cdbinstaller.bat left its marker in this working folder.
// "check:<device>:" gets two lines, the device's id and whether cdb is ready;
// "launch:<device>:<tcp>:<argv>" gets three, the device's id, the argv started there and the
// loopback port now listened on for the debugger. A line is "Error: ..." where that part fails.
// Each request and its answer are appended to cdbgwserver.log.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Talvavan.Cdb
{
    internal static class GwServer
    {
        static Dictionary<string, TcpListener> debuggerPorts = new Dictionary<string, TcpListener>();

        static void Main()
        {
            NamedPipeServerStream pipe = NewPipe();
            while (true)
            {
                pipe.WaitForConnection();
                // the next instance listens before this one closes, so no launcher finds the pipe gone
                NamedPipeServerStream next = NewPipe();
                try
                {
                    Answer(pipe);
                }
                catch (IOException)
                {
                    // the launcher hangs up after the first "Error:" line
                }
                pipe.Dispose();
                pipe = next;
            }
        }

        static NamedPipeServerStream NewPipe()
        {
            return new NamedPipeServerStream("cdbgwserver", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
        }

        static void Answer(Stream pipe)
        {
            byte[] buffer = new byte[4096];
            string request = Encoding.UTF8.GetString(buffer, 0, pipe.Read(buffer, 0, buffer.Length));
            string[] fields = request.Split(':', 4);
            string[] devices = (Environment.GetEnvironmentVariable("GW_DEVICES") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int device;
            string id = int.TryParse(fields[1], out device) && device >= 0 && device < devices.Length ? devices[device] : null;
            bool installed = id != null && File.Exists("cdb_installed_" + id);

            List<string> lines = new List<string>();
            lines.Add(id ?? "Error: no gateway device " + fields[1]);
            if (fields[0] == "check")
            {
                lines.Add(installed ? "cdb ready on " + id : "Error: cdb is not installed on the device");
            }
            else if (fields[0] == "launch" && fields.Length == 4)
            {
                lines.Add(installed ? fields[3].TrimEnd('\0').Replace('\0', ' ') : "Error: cdb is not installed on the device");
                lines.Add(installed ? ListenForDebugger(fields[2]) : "Error: cdb was not started");
            }
            else
            {
                lines.Add("Error: unknown request");
            }
            File.AppendAllText("cdbgwserver.log", request.Replace('\0', ' ') + "\n  " + string.Join("\n  ", lines) + "\n");

            StreamWriter answer = new StreamWriter(pipe);
            lines.ForEach(answer.WriteLine);
            answer.Flush();
        }

        static string ListenForDebugger(string tcp)
        {
            try
            {
                if (!debuggerPorts.ContainsKey(tcp))
                {
                    TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(tcp));
                    listener.Start();
                    debuggerPorts[tcp] = listener;
                }
                return "cdb is listening for the debugger on 127.0.0.1:" + tcp;
            }
            catch (SocketException e)
            {
                return "Error: cannot listen on 127.0.0.1:" + tcp + ": " + e.Message;
            }
        }
    }
}
