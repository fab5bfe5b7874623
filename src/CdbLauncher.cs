/*
 * Runs the cdblauncher console program, which starts CDB on a target device. Main creates a
 * CdbLauncher, whose constructor parses the options and sets the timeouts, and then calls Launch.
 * With -device, the work passes to GWLauncher. Otherwise Launch opens a diag connection, trying
 * QPST first unless -noqpst is given and bare serial after that, sends the launch request, and
 * polls the program status until it reports done or the attempts run out. A console control
 * handler shares diagConnection so that an abrupt exit can still dispose it.
 */
using System;
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace Talvavan.Cdb
{   
    public class UsageException : System.Exception
    {
        public UsageException()
        {
        }
    }
  
    public class CdbLauncher
    {
        /// <summary>
        /// Passed to TryOpen. Silently suppresses the open-failure message.
        /// </summary>
        const bool Silently = true;
        const bool NotSilently = false;

        ArgParser argParser;

        /// <summary>
        /// Stays null until Launch opens a port, and stays null on the gateway path.
        /// AbruptEndHandler checks it before disposing.
        /// </summary>
        DiagPort diagConnection = null;

        // define variables for unexpected exit handler.
        enum EventType
        {
            /// <summary>
            /// These values match the control codes that Windows passes to a SetConsoleCtrlHandler
            /// routine.
            /// </summary>
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT = 1,
            CTRL_CLOSE_EVENT = 2,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT = 6
        };  
        delegate bool UnexpectedEventHandler(EventType sig);
        [DllImport("Kernel32", EntryPoint = "SetConsoleCtrlHandler")]
        static extern bool SetConsoleCtrlHandler(UnexpectedEventHandler handler, bool add);
        /// <summary>
        /// Static so the delegate stays referenced while Windows holds it as a handler. If it were
        /// collected, the native callback would have nothing to call.
        /// </summary>
        static UnexpectedEventHandler abruptEndHandler = null;
        
        double launchTimeout;
        double statusTimeout;

        /// <summary>
        /// Options are parsed before the handler is installed, so a parse failure propagates to
        /// Main before any handler exists.
        /// </summary>
        private CdbLauncher(string[] args)
        {
            ProcessArgs(args);

            // To handle abrupt end of process.
            abruptEndHandler += new UnexpectedEventHandler(AbruptEndHandler);
            SetConsoleCtrlHandler(abruptEndHandler, true);
        }

        private void ProcessArgs(string[] args)
        {
            // Every key read later through argParser appears in this list, for example diag, mod,
            // device, tcp, target, p and detach.
            string option =
                 "help ?" +
                 " gatewaycls:" +
                 " target:" +
                 " p:" +
                 " device:" +
                 " diag:" +
                 " app:" +
                 " proc:" +
                 " prog:" +
                 " mod: " +
                 " noqpst" +
                 " tcp:" +
                 " timeout:" +
                 " detach";

            argParser = new ArgParser(option);
            argParser.Parse(args);
            CalculateTimeouts();
        }
        
        /// <summary>
        /// The defaults are 10 s to launch and 20 s of status polling, both in milliseconds. A
        /// -timeout value in seconds is raised to at least 10 and then split 30 to 70. For example,
        /// -timeout 5 gives 3000 and 7000 ms, and -timeout 40 gives 12000 and 28000 ms. A value
        /// that doesn't parse keeps the defaults.
        /// </summary>
        private void CalculateTimeouts()
        {
            launchTimeout = 10 * 1000;
            statusTimeout = 20 * 1000;
            Double timeInSecs;
            if(argParser["timeout"] != null && Double.TryParse(argParser["timeout"], out timeInSecs))
            {
                timeInSecs = (timeInSecs < 10) ? 10 : timeInSecs;
                launchTimeout = timeInSecs * 300;
                statusTimeout = timeInSecs * 700;
            }
        }


        /// <summary>
        /// The console line is left open so that the result text completes it. A null from
        /// SendSyncRequest, meaning nothing parseable arrived within launchTimeout, becomes the
        /// no-response error.
        /// </summary>
        private bool StartProgram()
        {
            Console.Write("cdblauncher : Sending cdb launch request ... ");
            A1DiagCdbLaunchReq cdbLaunchReq = new A1DiagCdbLaunchReq(argParser);
            A1DiagStartProgramRsp rsp = diagConnection.SendSyncRequest(cdbLaunchReq, launchTimeout) as A1DiagStartProgramRsp;
            if (rsp == null)
            {
                Console.WriteLine("Error : No response from device");
                return false;
            }
            if (rsp.errno != 0)
            {
                Console.WriteLine("Error : Device returned error code {0}.", rsp.errno);
                return false;
            }

            Console.WriteLine("Success.");

            return true; // success
        }

        private void WaitForProgramStatus()
        {
            // One attempt per second of statusTimeout, so the default 20000 gives 20 attempts.
            // Each attempt waits up to 1000 ms and is then followed by a sleep, so the whole wait
            // can run past statusTimeout.
            int statusAttempts = (int)statusTimeout / 1000;
            int i = 0;
            while (i++ < statusAttempts)
            {
                A1DiagGetProgramStatusReq statusReq = new A1DiagGetProgramStatusReq();
                A1DiagGetProgramStatusRsp statusRsp = diagConnection.SendSyncRequest(statusReq, 1000) as A1DiagGetProgramStatusRsp;
                if (statusRsp != null)
                {
                    // Any progstate other than A1_PROGRAM_DONE counts as still running and is
                    // polled again.
                    if (statusRsp.progstate == A1DiagGetProgramStatusRsp.A1_PROGRAM_DONE)
                    {
                        if (statusRsp.errno != 0)
                        {
                            Console.WriteLine("Error : CDBLauncher program returned error {0}.", statusRsp.errno);
                            return;
                        }
                        Console.WriteLine("Success.");
                        return;
                    }
                    System.Threading.Thread.Sleep(500);     // let $my_init_code$ execute in main_thread and poll again
                }
                else
                {
                    System.Threading.Thread.Sleep(100);         //  check after small delay
                }
            }
            Console.WriteLine("Timeout.");
        }
        /// <summary>
        /// Returns the opened port. When Open throws, the port is disposed and null is returned. A
        /// QPST port that failed before registering has no client id, so its Close does nothing.
        /// </summary>
        private DiagPort TryOpen(DiagPort diagPort, bool bSilent)
        {
            try
            {
                diagPort.Open();        // can throw			
            }
            catch (Exception e)
            {
                if (bSilent == NotSilently)
                {
                    ReportException(e);
                }
                diagPort.Dispose();
                diagPort = null;
            }
            return diagPort;
        }
        private void Launch()
        {

            // The gateway path needs no diag connection. GWLauncher does its own work, and its
            // exceptions reach Main.
            if (argParser["device"] != null)
            {
                GWLauncher gwLauncher = new GWLauncher(argParser);
                gwLauncher.Launch();
                return;
            }

            string port = argParser["diag"];

            // QPST is tried silently first so that its failure falls through to the bare serial
            // port, whose failure is reported.
            if (argParser["noqpst"] == null)
            {
                // try lower speed but fewer limitations ( no SendLong() )                
                diagConnection = TryOpen(new QPSTDiagPort(port), Silently);
            }            
            
            if (diagConnection == null)
            {
                diagConnection = TryOpen(new BareDiagPort(port), NotSilently);
            }

            if (diagConnection == null)
            {
                return; // cannot open connection
            }

            // The using block disposes the connection on every return below, including a failed
            // launch.
            using (diagConnection)
            {
                if (StartProgram() == false)
                {
                    return;
                }

                PrintMidLaunchStatus();

                WaitForProgramStatus();
            }
        }
  
        /// <summary>
        /// Ends without a newline so that the Success., Timeout. or error text from
        /// WaitForProgramStatus finishes the sentence.
        /// </summary>
        private void PrintMidLaunchStatus()
        {
            if (argParser["prog"] != null)
            {
                Console.Write("cdblauncher : Waiting for {0} program to end ... ", argParser["prog"]);
                return;
            }
            Console.Write("cdblauncher : Waiting for {0} module to load ... ", argParser["mod"]);
        }
        /// <summary>
        /// Entry point for cdblauncher
        /// </summary>
        /// <param name="args"></param>
        public static void Main(string[] args)
        {
            // Exceptions from parsing or launching end up here. UsageException prints the help
            // text, ArgumentException prints its message with a hint, and anything else prints
            // only its message.
            try
            {
                CdbLauncher cdbLauncher = new CdbLauncher(args);

                cdbLauncher.Launch();
            }
            catch(UsageException)
            {
                Usage();
            }
            catch(ArgumentException e)
            {
                Console.WriteLine("\ncdblauncher :  " + e.Message);
                Console.WriteLine("Try 'cdblauncher -help' for more information");
            }
            catch(Exception e)
            {
                ReportException(e);
                return;
            }

        }
        /// <summary>
        /// Runs on a thread that Windows creates for the console event. For each listed event it
        /// disposes the connection, which closes the serial port or unregisters the QPST client,
        /// and then exits with code 1. Other codes return false so the next handler in the chain
        /// runs.
        /// </summary>
        bool AbruptEndHandler(EventType sig)
        {
            Console.WriteLine("Exiting");
            switch (sig)
            {
                case EventType.CTRL_C_EVENT:
                case EventType.CTRL_BREAK_EVENT:
                case EventType.CTRL_CLOSE_EVENT:
                case EventType.CTRL_LOGOFF_EVENT:
                case EventType.CTRL_SHUTDOWN_EVENT:
                    if (diagConnection != null)
                    {
                        diagConnection.Dispose();
                    }
                    Environment.Exit(1);
                    return true;
                default:
                    return false;
            }
        }
 
        private static void Usage()
        {
            Console.WriteLine(
                "\r\nDescription:\r\n"+
                "  cdblauncher starts CDB and optionally the application to be debugged on the \r\n" +
                "target device. With a device in Developer mode, CDB works over the Brew MP \r\n" +
                "Connect Gateway USB device. On older devices that do not have Developer mode,\r\n" +
                "cdblauncher also supports operation over the device's Diag and Modem ports.\r\n" +
                "\r\n" +
                "Usage:\r\n" +
                "\r\n" +
                "Developer mode:-\r\n" +
                "  cdblauncher [-device <devicenum> | -p <deviceid> ] [-tcp <port_num>]"+ 
                "  [-app <clsid>] -mod <module> \r\n" +
                "  cdblauncher [-device <devicenum> | -p <deviceid> ] -detach\r\n" +    
                "\r\n" +
                "Diag mode:-\r\n" +
                "  cdblauncher -diag <diag_port> [-app <clsid>] -mod <module> \r\n" +
                "\r\n" +
                "Arguments:\r\n" +
                "     mod     : Primary module to be debugged [Mandatory](e.g.  -mod helloworld)\r\n" +
                "     app     : Class id for the app to be launched (e.g. -app 0x01009ff0 )\r\n"+
                "     device  : The gateway device number(e.g -device 1). \r\n" +               
                "               Gateway devices are numbered starting with 1.\r\n" +
                "     p       : The gateway device id. (e.g -p 351602000503340)\r\n" +
                "     detach  : This option causes cdb to detach from a previous session \r\n" +
                "               and allows target to resume execution.         \r\n" + 
                "     tcp     : The loopback tcp socket port number to use. [Default 60891]\r\n" +
                "     diag    : Diagnostics port for the device (e.g. -diag COM4)\r\n"
            );
        }

        static void ReportException(Exception e)
        {
            Console.WriteLine("\ncdblauncher :  " + e.Message);
        }
        /// <summary>
        /// Calls to these methods are compiled in only where the symbol Debug is defined.
        /// </summary>
        [System.Diagnostics.Conditional("Debug")]
        private static void PrintException(Exception e)
        {
            Console.WriteLine(e);
        }
        [System.Diagnostics.Conditional("Debug")]
        private static void ShowArgs(ArgParser argParser)
        {
            Console.WriteLine("Port    : {0}", argParser["diag"]);
            Console.WriteLine("Module  : {0}", argParser["mod"]);
            Console.WriteLine("Process : {0}", argParser["proc"]);
            Console.WriteLine("App     : {0}", argParser["app"]);
            Console.WriteLine("Timeout : {0}", argParser["timeout"]);
        }

        [System.Diagnostics.Conditional("Debug")]
        private static void ShowPortConfig(SerialPort port)
        {
            Console.WriteLine("PortName : {0}", port.PortName);
            Console.WriteLine("BaudRate : {0}", port.BaudRate);
            Console.WriteLine("Parity : {0}", port.Parity);
            Console.WriteLine("DataBits : {0}", port.DataBits);
            Console.WriteLine("StopBits : {0}", port.StopBits);
            Console.WriteLine("Handshake : {0}", port.Handshake);
        }
    }
   
}
