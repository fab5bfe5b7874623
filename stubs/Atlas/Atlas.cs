// Stand-in for the Atlas server library (AtlasServerLib, AtlasPhoneLib): only the members that
// QPSTDiagPort calls. The server runs inside the calling process; its client list is a folder
// "atlas-clients" in the temp folder, one file a registered client. A phone talks to the serial
// port of its name.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using AtlasPhoneLib;

namespace AtlasServerLib
{
    /// <summary>
    /// Keeps registered clients as files named by id, taking the lowest id from 1 up whose file
    /// does not yet exist, and gives port names 1-based ids in the order they are first looked up,
    /// refusing a name that is not an existing file path. Each phone lookup opens a new serial
    /// connection on that id's port, and unregistering any client closes every phone opened so far.
    /// </summary>
    public interface IAtlasPhone
    {
    }

    public interface IAtlasPortConfig
    {
        short GetPortIdByPortName(string portName);
    }

    public interface IAtlasResources
    {
        IAtlasPortConfig GetIAtlasPortConfig();
        IAtlasPhone GetPhoneByPortId(short portId);
    }

    public class AtlasServerClass
    {
        static readonly string clientsFolder = Path.Combine(Path.GetTempPath(), "atlas-clients");
        AtlasResources resources = new AtlasResources();

        public void WaitForServerRunning(int timeoutMs)
        {
            Directory.CreateDirectory(clientsFolder);
        }

        public short ClientRegister(string clientName, string machineName, int processId, int bShowOnClientListView)
        {
            for (short clientId = 1; ; clientId++)
            {
                try
                {
                    using (StreamWriter entry = new StreamWriter(new FileStream(ClientFile(clientId), FileMode.CreateNew)))
                    {
                        entry.WriteLine("{0} {1} {2}", clientName, machineName, processId);
                    }
                    return clientId;
                }
                catch (IOException) when (File.Exists(ClientFile(clientId)))
                {
                }
            }
        }

        public void ClientUnregister(short clientId)
        {
            resources.Close();
            File.Delete(ClientFile(clientId));
        }

        public IAtlasResources GetIAtlasResources()
        {
            return resources;
        }

        static string ClientFile(short clientId)
        {
            return Path.Combine(clientsFolder, clientId.ToString());
        }
    }

    internal class AtlasResources : IAtlasResources, IAtlasPortConfig
    {
        List<string> portNames = new List<string>();
        List<AtlasPhone> phones = new List<AtlasPhone>();

        public IAtlasPortConfig GetIAtlasPortConfig()
        {
            return this;
        }

        public short GetPortIdByPortName(string portName)
        {
            if (!File.Exists(portName))
            {
                throw new ArgumentException("No such port: " + portName);
            }
            if (!portNames.Contains(portName))
            {
                portNames.Add(portName);
            }
            return (short)(portNames.IndexOf(portName) + 1);
        }

        public IAtlasPhone GetPhoneByPortId(short portId)
        {
            AtlasPhone phone = new AtlasPhone(portNames[portId - 1]);
            phones.Add(phone);
            return phone;
        }

        public void Close()
        {
            lock (phones)
            {
                phones.ForEach(phone => phone.Close());
                phones.Clear();
            }
        }
    }

    internal class AtlasPhone : IAtlasPhone, IAtlasConnection
    {
        const byte FRAME_FLAG = 0x7E;
        SerialPort port;

        public AtlasPhone(string portName)
        {
            port = new SerialPort(portName, 115200);
            port.ReadTimeout = 50;
            port.Open();
        }

        /// <summary>
        /// Writes the request and reads the reply frame, up to its 0x7E flag, into rsp_buf, for at
        /// most wait_millisec; rsp_size comes in as the buffer's capacity and goes out as the
        /// reply's size.
        /// </summary>
        public void SendSync(int req_size, ref byte req_buf, enEventCat eve_exp, int stime_sec, uint wait_millisec, ref short rsp_size, ref byte rsp_buf)
        {
            port.Write(MemoryMarshal.CreateReadOnlySpan(ref req_buf, req_size).ToArray(), 0, req_size);
            Span<byte> response = MemoryMarshal.CreateSpan(ref rsp_buf, rsp_size);
            short size = 0;
            Stopwatch waited = Stopwatch.StartNew();
            while (size < response.Length && waited.ElapsedMilliseconds < wait_millisec)
            {
                try
                {
                    response[size] = (byte)port.ReadByte();
                }
                catch (TimeoutException)
                {
                    continue;
                }
                if (response[size++] == FRAME_FLAG)
                {
                    break;
                }
            }
            rsp_size = size;
        }

        public void Close()
        {
            port.Close();
        }
    }
}

namespace AtlasPhoneLib
{
    public enum enEventCat
    {
        eve_diag
    }

    public interface IAtlasConnection
    {
        void SendSync(int req_size, ref byte req_buf, enEventCat eve_exp, int stime_sec, uint wait_millisec, ref short rsp_size, ref byte rsp_buf);
    }
}
