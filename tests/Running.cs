using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Talvavan.Cdb.Tests
{
    /// <summary>
    /// A program of the launcher's folder (or an absolute path), run with its output collected.
    /// </summary>
    internal sealed class Running : IDisposable
    {
        /// <summary>
        /// LauncherFolder is assembly metadata; Single throws if it is missing or given twice.
        /// </summary>
        public static readonly string Folder = typeof(Running).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "LauncherFolder").Value;

        public readonly Process Process;
        readonly StringBuilder output = new StringBuilder();
        readonly Task reader;

        public Running(string program, string[] args, params (string, string)[] environment)
        {
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Folder, program));
            // ArgumentList passes each argument as it is, without splitting on spaces.
            args.ToList().ForEach(info.ArgumentList.Add);
            foreach ((string name, string value) in environment)
            {
                info.Environment[name] = value;
            }
            info.RedirectStandardOutput = true;
            Process = Process.Start(info);
            // Reads one character at a time, so a line that has not yet ended, such as "Sending
            // cdb launch request ... ", is seen by WaitFor; the lock guards against Output being
            // read at the same time.
            reader = Task.Run(() =>
            {
                int c;
                while ((c = Process.StandardOutput.Read()) >= 0)
                {
                    lock (output) output.Append((char)c);
                }
            });
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        public void WaitFor(string text)
        {
            Until(() => Output.Contains(text), 20000, () => "no '" + text + "' in: " + Output);
        }

        /// <summary>
        /// Polls every 50 ms until the condition holds; fails after the given time.
        /// </summary>
        public static void Until(Func<bool> condition, int milliseconds, Func<string> failure)
        {
            for (int waited = 0; !condition(); waited += 50)
            {
                // Checks before sleeping: with 20000 ms, the checks at 0 to 19950 ms pass, and the
                // 401st failing check fails the test.
                Assert.True(waited < milliseconds, failure());
                Thread.Sleep(50);
            }
        }

        public string Finish()
        {
            Assert.True(Process.WaitForExit(90000), "still running: " + Output);
            // Waiting for the reader after exit makes sure all output, up to the end of the
            // stream, has been collected.
            reader.Wait();
            return Output;
        }

        public static string Launch(string[] args, params (string, string)[] environment)
        {
            using (Running launcher = new Running("cdblauncher", args, environment))
            {
                return launcher.Finish();
            }
        }

        public void Dispose()
        {
            Process.Kill();
            Process.Dispose();
        }
    }

    /// <summary>
    /// A socat pseudo-terminal pair in a folder of its own: the launcher gets end A, and the device
    /// stand-in, when it is given names, end B. The folder is also the launcher's temp folder,
    /// where the Atlas server stand-in keeps its client list.
    /// </summary>
    internal sealed class DiagLine : IDisposable
    {
        /// <summary>
        /// Each line gets a new temp subfolder with the prefix "cdb", so parallel lines keep their
        /// links and client files apart.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory("cdb").FullName;
        public readonly Running Device;
        readonly Running socat;

        public DiagLine(params string[] device)
        {
            socat = new Running("/usr/bin/socat", new[] { "pty,raw,echo=0,link=" + A, "pty,raw,echo=0,link=" + B });
            // socat creates the links A and B once the ptys exist, so their presence shows the
            // pair is ready.
            Running.Until(() => File.Exists(A) && File.Exists(B), 10000, () => "socat made no pair");
            if (device.Length > 0)
            {
                // End B comes first as cdbdevice's port; "holds" appears in the line it prints
                // once the port is open.
                Device = new Running("cdbdevice", device.Prepend(B).ToArray());
                Device.WaitFor("holds");
            }
        }

        public string A => Path.Combine(Folder, "A");
        string B => Path.Combine(Folder, "B");
        public string[] Clients => Directory.GetFiles(Path.Combine(Folder, "atlas-clients"));

        public Running Start(string args)
        {
            return new Running("cdblauncher", args.Split(' ').Prepend("\\" + A).Prepend("-diag").ToArray(), ("TMPDIR", Folder));
        }

        public void Dispose()
        {
            // Device is null when no names were given. Both programs are ended before the folder
            // is deleted.
            Device?.Dispose();
            socat.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
