/*
 * Defines the DiagPort base, whose disposal closes a port once, and a port that reaches the device
 * through the Atlas server library rather than the serial driver. Open registers this process as a
 * client, maps the port name to a port id and then to a phone object, which serves as the
 * connection. SendSyncRequest sends the frame bytes, waits for a diag event, and parses the reply
 * from a fixed 1024-byte buffer.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Timers;

using AtlasServerLib;
using AtlasPhoneLib;
using System.Reflection;
using System.Diagnostics;

namespace Talvavan.Cdb
{
    internal abstract class DiagPort : IDisposable
    {
        private bool disposed = false;
        public abstract void Open();
        public abstract A1DiagRsp SendSyncRequest(A1DiagReq req, double timeout);
        protected abstract void Close();
        ~DiagPort()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
       
        /// <summary>
        /// The disposed flag makes Close run at most once, whether it is reached through Dispose or
        /// the finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(!disposed)
            {
                Close();
                disposed = true;
            }
        }
    }

    internal class ClientDetails
    {
        /// <summary>
        /// The assembly's simple name, which is the text before the first comma of its full name.
        /// </summary>
        public string clientName = Assembly.GetExecutingAssembly().FullName.Split(',')[0];
        public string machineName = Environment.MachineName;
        public int processId = Process.GetCurrentProcess().Id;
        public int bShowOnClientListView = 1;
    }
    internal class QPSTDiagPort : DiagPort
    {
        const int serverWaitTimeOutMs = 30000;
        const short RESPONSE_BUFFER_SIZE = 1024;
        string portName;

        AtlasServerLib.AtlasServerClass server;
        AtlasServerLib.IAtlasResources resources;
        AtlasServerLib.IAtlasPhone phone;
        AtlasPhoneLib.IAtlasConnection connection;
        ClientDetails clientDetails = new ClientDetails();

        short? clientId = null;
        short? portId = null;

        byte[] responseBuffer = new byte[RESPONSE_BUFFER_SIZE];
             
        public QPSTDiagPort(string portName)
        {
            this.portName = portName;
        }

        public override void Open()
        {
            server = new AtlasServerClass();
            server.WaitForServerRunning(serverWaitTimeOutMs);
            clientId = server.ClientRegister(clientDetails.clientName, clientDetails.machineName, clientDetails.processId, clientDetails.bShowOnClientListView);
            resources = server.GetIAtlasResources();
            portId = resources.GetIAtlasPortConfig().GetPortIdByPortName(portName);
            phone = resources.GetPhoneByPortId((short)portId);
            connection = phone as IAtlasConnection;
        }
        protected override void Close()
        {
            // clientId stays null when Open failed before registering, and then there is nothing
            // to unregister.
            if (clientId != null)
            {
                server.ClientUnregister((short)clientId);
            }
        }

        public override A1DiagRsp SendSyncRequest(A1DiagReq request, double timeout)
        {
            A1DiagRsp response = null;
            short bufferSize = RESPONSE_BUFFER_SIZE;
            if (connection == null)
            {
                throw new Exception("No PST Connection");
            }
            // Passing a ref to element 0 hands the call the start of each array. req_size limits
            // the request to the written bytes rather than the whole backing array. timeout is
            // cast to whole milliseconds.
            connection.SendSync(req_size: (int)request.packetStream.Length,
                                req_buf: ref request.packetStream.GetBuffer()[0],
                                eve_exp: enEventCat.eve_diag,
                                stime_sec: 0,
                                wait_millisec: (uint)timeout,
                                rsp_size: ref bufferSize,
                                rsp_buf: ref responseBuffer[0]);
            // The stream covers all 1024 bytes, but GetRsp reads only the header and its fields,
            // so any bytes beyond them are ignored.
            MemoryStream ms = new MemoryStream(responseBuffer);
            if (ms != null)
            {
                response = A1DiagRspParser.GetRsp(request.subsys_cmd, ms);
            }
            return response;
        }
    }   
}
