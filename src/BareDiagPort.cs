/*
 * Sends diagnostic requests over a plain serial port and waits for the matching response. The
 * request bytes are written in one call. ReadResponse then collects flag-terminated frames with
 * ReadFrame and passes each one to A1DiagRspParser until one parses or a timer sets bTimedOut. The
 * 50 ms port timeouts make each ReadByte return quickly, so both loops notice the timer flag
 * promptly.
 */
using System;
using System.IO.Ports;
using System.IO;
using System.Timers;

namespace Talvavan.Cdb
{
    internal class BareDiagPort : DiagPort
    {
        const int DEVICE_DEFAULT_BAUD = 115200;
        internal const byte HDLC_FRAME_FLAG = 0x7E;

        /// <summary>
        /// Set by the timer's Elapsed handler, which runs on a thread-pool thread, and read by both
        /// reading loops.
        /// </summary>
        bool bTimedOut;
        /// <summary>
        /// Holds the bytes of a frame whose flag hadn't arrived when time ran out. The next
        /// ReadFrame call appends to them, even when that call serves a later request.
        /// </summary>
        MemoryStream currentFrame;
        SerialPort port;
        public BareDiagPort(string portName)
        {
            port = new SerialPort(portName);
            port.BaudRate = DEVICE_DEFAULT_BAUD;
            port.ReadTimeout = 50;      // Read() is executed in loop at ReadFrame()
            port.WriteTimeout = 50;
        }

        public override void Open()
        {
            port.Open();
        }
        protected override void Close()
        {
            port.Close();
            port.Dispose();
        }
        public override A1DiagRsp SendSyncRequest(A1DiagReq req, double timeout)
        {
            SendRequest(req);
            return ReadResponse(req, timeout);
        }

        private void SendRequest(A1DiagReq req)
        {
            port.Write(req.packetStream.GetBuffer(), 0, (int)req.packetStream.Length);
        }
        private A1DiagRsp ReadResponse(A1DiagReq req, double timeout)
        {
            A1DiagRsp rsp = null;

            bTimedOut = false;
            Timer timer = new Timer(timeout);
            timer.Elapsed += new ElapsedEventHandler(ReadTimeoutHandler);
            timer.Start();
            // Frames that don't parse as the expected response are dropped, and reading continues.
            // With a timeout of 1000, the loop ends at most about 50 ms after the timer fires.
            while (bTimedOut == false && (rsp == null))
            {
                MemoryStream ms = ReadFrame();
                if (ms != null)
                {
                    rsp = A1DiagRspParser.GetRsp(req.subsys_cmd, ms);
                }
            }
            timer.Stop();
            timer.Dispose();

            return rsp;
        }

        private MemoryStream ReadFrame()
        {
            // Read Frame till a Delimiter is encountered
            MemoryStream ms = null;
            if (currentFrame != null)
            {
                ms = currentFrame;
            }
            else
            {
                ms = new MemoryStream();
            }

            int bytesRead = 0;
            byte bVal = 0x00;

            while (bTimedOut == false && bVal != HDLC_FRAME_FLAG)
            {
                try
                {
                    int data = port.ReadByte();
                    if (data >= 0)
                    {
                        bVal = (byte)(data & 0xff);
                    }
                    else
                    {                        
                        continue;
                    }
                }
                catch (TimeoutException)
                {
                    continue;
                }
                ms.WriteByte(bVal);
                bytesRead++;
            }

            // A returned frame includes its trailing flag byte. When no bytes arrive, the method
            // returns null and leaves currentFrame unchanged.
            if (bytesRead > 0)
            {
                if (bVal != HDLC_FRAME_FLAG)
                {
                    currentFrame = ms;
                    return null; 
                }

                currentFrame = null;
                return ms;
            }

            return null;
        }

        private void ReadTimeoutHandler(System.Object source, ElapsedEventArgs e)
        {
            bTimedOut = true;
        }
    }
  
    
}
