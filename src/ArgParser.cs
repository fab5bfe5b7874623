using System;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace Talvavan.Cdb
{
    public class ArgParser
    {
        private StringDictionary parameters;
        private string validOptions;
        private ArrayList remainingArgs;
        private String[] gatewayDevices;

        // Constructor creates a default argument parser
        public ArgParser(string acceptedOptions)
        {
            parameters = new StringDictionary();
            // Here's an amusing trick: I want to make sure that when we search
            // to validate the submitted options we won't accidentally match a
            // legal option as a substring of a different option (e.g. if the
            // submitted option was "-helper" we should not match the "-help"
            // option).
            // If I just add spaces around each option then we will correctly
            // fail to match.  
            // One oddity: acceptedOptions must have at least one option or we'll
            // never match anything.
            validOptions = string.Format(" {0} ", acceptedOptions);
            remainingArgs = new ArrayList();
        }

        // Make a match evaluator callback function for deleting digram sequences
        public string EmptyString(Match m)
        {
            return "";
        }

        public void Parse(string[] args)
        {
            // We switch between normal mode and "read an option value" mode.
            string currentOption = null;
            string trimmedArg;
            // A leading "-", "--" or "/" marks an option name, and only one prefix is removed.
            Regex digrams = new Regex(@"^-{1,2}|^/", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            MatchEvaluator emptystringdigram = new MatchEvaluator(EmptyString);

            foreach (string arg in args)
            {
                trimmedArg = null;
                // Do we have a new option name?
                if (digrams.IsMatch(arg))
                {
                    // remove any of "^-{1,2}" "^/"
                    trimmedArg = digrams.Replace(arg, emptystringdigram);
                    // A new option while the previous one still waits for its value means that
                    // value was never given.
                    if (currentOption != null)
                    {
                        throw new System.ArgumentException("Parameter requires an argument", currentOption);
                    }
                    // wrap the word in spaces, since validOptions already has spaces
                    MatchCollection mc = Regex.Matches(validOptions, string.Format(@"\s{0}.*?\s", Regex.Escape(trimmedArg)));
                    if (mc.Count == 0)
                    {
                        throw new System.ArgumentException("Invalid parameter", trimmedArg);
                    }
                    // Strip off spaces and add the match string
                    currentOption = mc[0].Value.Trim();
                    // The ':' only flags "expects a value" and is not part of the stored key.
                    if (currentOption.EndsWith(":"))
                    {
                        // this is an option that needs an argument, so wait for it
                        currentOption = currentOption.TrimEnd(":".ToCharArray());
                    }
                    else
                    {
                        // this is a bare switch, just add "true" as its value
                        // and continue onward
                        parameters.Add(currentOption, "true");
                        currentOption = null;
                    }

                }
                else
                {
                    // normal parameter case
                    if (arg.StartsWith("\\"))
                    {
                        // if value string happens to start with '/' or '-', '\' will
                        // be used as escape character, drop the '\'
                        trimmedArg = arg.Remove(0, 1);
                    }
                    else
                    {
                        trimmedArg = arg;
                    }
                    if (currentOption != null)
                    {
                        // Save the previous option and its argument, and switch away
                        // from option mode.
                        parameters.Add(currentOption, trimmedArg);
                        currentOption = null;
                    }
                    else
                    {
                        // We're not waiting for an argument, so this must be extra
                        // stuff to save off for later use.
                        remainingArgs.Add(trimmedArg);
                    }

                }
            }
            // Switch-only options do not get stored until the next option is seen.
            // Need to check if there was a dangling switch at the end.
            if (currentOption != null)
            {
                throw new System.ArgumentException("Parameter requires an argument", currentOption);

            }
            // Defaults and cross-option checks apply only after every argument is read, because
            // the order of options on the command line is free.
            PostProcess();
        }

        public String[] GetGatewayDevices()
        {
            if (gatewayDevices == null)
            {
                List<String> gwDevicesList = new List<String>();

                //where is launcher location
                String launcherPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                String cttoolPath = launcherPath + System.IO.Path.DirectorySeparatorChar + "ct.exe";

                using Process p = new Process();
                p.StartInfo.FileName = cttoolPath;
                p.StartInfo.Arguments = "-g usb listtargets -s ";
                p.StartInfo.WorkingDirectory = launcherPath;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.Start();
                p.BeginErrorReadLine();
                System.Threading.Tasks.Task<String> listing = p.StandardOutput.ReadToEndAsync();

                // The device list gets at most 3 seconds. If the tool is still running it is
                // killed and the list stays empty.
                p.WaitForExit(3000);
                if (!p.HasExited)
                {
                    p.Kill();
                }
                else
                {

                    StringReader reader = new StringReader(listing.Result);
                    while (reader.Peek() >= 0)
                    {
                        String line = reader.ReadLine();
                        // Only lines of the form "usb <name> ..." count, and the second field is
                        // the name matched by FindDevice.
                        String[] lineParts = line.Split(new char[] { ' ' });
                        if (lineParts.Length >= 2 && lineParts[0].Equals("usb"))
                        {
                            gwDevicesList.Add(lineParts[1]);
                        }
                    }
                }
                // The result is cached even when empty, so the tool runs at most once per parser.
                gatewayDevices = gwDevicesList.ToArray();
            }
            return gatewayDevices;
        }

        private void FindDevice(String target)
        {
            String[] gwDevices = GetGatewayDevices();
            bool found = false;
            for (int i = 0; i < gwDevices.Length; i++)
            {
                if (gwDevices[i].Equals(target))
                {
                    // gateway starts from 1
                    parameters["device"] = (i + 1).ToString();
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                throw new System.ArgumentException("Could not find gateway device : " + target);
            }
        }

        private void PostProcess()
        {
            if (parameters["help"] != null || parameters["?"] != null)
            {
                throw new UsageException();
            }
            // "target" is checked before "p", and either conflicts with an explicit "device".
            if (parameters["target"] != null)
            {
                if (parameters["device"] != null)
                {
                    throw new System.ArgumentException("Both '--target' and '--device' options specified. Please chose one of them.");
                }
                FindDevice(parameters["target"]);
            }
            else if (parameters["p"] != null)
            {
                if (parameters["device"] != null)
                {
                    throw new System.ArgumentException("Both '-p' and '-device' options specified. Please chose one of them.'");
                }
                FindDevice(parameters["p"]);
            }

            // Without "diag", device 1 is the default, so the block below always runs in that
            // case.
            if (parameters["diag"] == null && parameters["device"] == null)
            {
                parameters["device"] = "1";
            }

            if (parameters["device"] != null)
            {
                if (parameters["diag"] != null)
                {
                    throw new System.ArgumentException("Both diag and gateway options specified. Please chose one of them.");
                }
                ushort deviceID;
                // Accepted numbers are 1..256, and anything else falls back to 1. After the
                // decrement the stored value is 0..255, e.g. "1" becomes "0".
                if (!UInt16.TryParse(parameters["device"], out deviceID) || deviceID < 1 || deviceID > 256)
                {
                    Console.WriteLine("WARNING:Invalid device {0}: assuming gateway device 1",deviceID);
                    deviceID = 1;
                }
                // device starts from 0
                deviceID--;
                parameters["device"] = deviceID.ToString();

                // parse tcp
                ushort tcp;
                if (parameters["tcp"] != null)
                {
                    // Ports below 1024, or values that are not a 16-bit number, are replaced by
                    // 60891.
                    if (!UInt16.TryParse(parameters["tcp"], out tcp) || tcp < 1024)
                    {
                        Console.WriteLine("WARNING:Invalid TCP port specified: assuming default TCP port 60891");
                        tcp = 60891;
                    }
                }
                else
                {
                    tcp = 60891;
                }
                parameters["tcp"] = tcp.ToString();
            }

            // Sanity check on the binary image to run: strip off the .exe
            // back-compat syntax, and if process name has trailing '.exe',
            // cdbdriver.exe will take the '.' before exe and treat rest of 
            // the stuff as file extension.
            if (parameters["mod"] != null)
            {
                String processname = parameters["mod"];
                int index;
                // Everything from the last '.' is removed: "app.exe" becomes "app", and "a.b.exe"
                // becomes "a.b". A name with a dot but no ".exe" is shortened as well.
                if ((index = processname.LastIndexOf('.')) != -1)
                {
                    parameters["mod"] = processname.Remove(index);
                }
            }
            else if (parameters["detach"] == null)
            {
                // A module name is required unless "detach" is given.
                throw new System.ArgumentException("Need to specify the primary module name", "mod");
            }

            // Workaround because our customer wants "quick exit" from this
            // detached app.
            if (parameters["timeout"] == null)
            {
                // With "app" the default timeout is 30, otherwise 36000. An explicit "timeout" is
                // never changed.
                if (parameters["app"] != null)
                {
                    parameters["timeout"] = "30";
                        
                }
                else
                {
                    parameters["timeout"] = "36000";
                }
            }
        }

        public string[] GetRemainingArgs()
        {
            // These are the plain arguments that followed no value-taking option, in their
            // original order.
            return (string[]) remainingArgs.ToArray(typeof(string));
        }

        // Read-write accessor for the parameter table
        public string this[string Param]
        {
            get
            {
                return parameters[Param];
            }
            set
            {
                // Writes go straight into the table and bypass the checks done in PostProcess.
                parameters[Param] = value;
            }
        }   // of Item

    }  // of class
}  // of namespace
