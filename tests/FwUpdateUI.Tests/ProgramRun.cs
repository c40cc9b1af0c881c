using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FwUpdateUI.Tests
{
    /// <summary>
    /// Runs FwUpdateUI as the firmware tool does: a fresh registry folder written with stubs/reg,
    /// the tool's processes from stubs/bin, and the program started through stubs/run.
    /// </summary>
    sealed class ProgramRun : IDisposable
    {
        public static readonly string Stubs = FindStubs();
        public static readonly string[] FirmwareUpdate =
            { "BytesDownloaded", "DownloadTime", "Error", "FileCount", "State", "TotalBytes", "UpdateTime", "UpdateInProgress", "UIMode" };

        readonly string folder = Path.Combine(Path.GetTempPath(), "fwui-" + Guid.NewGuid().ToString("N"));
        readonly List<Process> tools = new List<Process>();
        Process program;

        public string Registry { get { return Path.Combine(folder, "registry"); } }

        static string FindStubs()
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "stubs", "run")))
                    return Path.Combine(dir.FullName, "stubs");
            throw new InvalidOperationException("stubs/ not found");
        }

        static bool logInitialized;

        /// <summary>Logging of the code run in the test process goes to a folder of its own.</summary>
        public static void InitializeLog()
        {
            if (logInitialized) return;
            Environment.SetEnvironmentVariable("PROGRAMDATA", Path.Combine(Path.GetTempPath(), "fwui-tests-" + Guid.NewGuid().ToString("N")));
            ToolboxDebug.Initialize();
            logInitialized = true;
        }

        public ProgramRun()
        {
            Directory.CreateDirectory(Registry);
        }

        /// <summary>
        /// A firmware update's nine values, all 0 but UpdateInProgress 1, State 1 and UIMode.
        /// </summary>
        public static ProgramRun Update(int uiMode, params string[] leaveOut)
        {
            var run = new ProgramRun();
            foreach (var name in FirmwareUpdate.Except(leaveOut))
                run.Set(name, name == "UIMode" ? uiMode : name == "State" || name == "UpdateInProgress" ? 1 : 0);
            return run;
        }

        Process Start(string file, string arguments, bool readErrors = false)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = readErrors };
            info.EnvironmentVariables["REGISTRY_ROOT"] = Registry;
            info.EnvironmentVariables["PROGRAMDATA"] = folder;
            info.EnvironmentVariables.Remove("LD_PRELOAD");
            var process = Process.Start(info);
            if (readErrors)
            {
                process.ErrorDataReceived += (sender, e) => { lock (errors) errors.AppendLine(e.Data); };
                process.BeginErrorReadLine();
            }
            return process;
        }

        readonly StringBuilder errors = new StringBuilder();

        /// <summary>What the program printed to stderr, where the Windows stand-in reports its calls.</summary>
        public string Errors { get { lock (errors) return errors.ToString(); } }

        public void Set(string name, int value)
        {
            Start(Path.Combine(Stubs, "reg"), "set " + name + " " + value).WaitForExit();
        }

        /// <summary>Starts the service's or the tool's process, such as CallaRex or fdt.</summary>
        public ProgramRun With(params string[] names)
        {
            foreach (var name in names)
                tools.Add(Start(Path.Combine(Stubs, "bin", name), "600"));
            return this;
        }

        public ProgramRun Start()
        {
            program = Start(Path.Combine(Stubs, "run"),
                "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FwUpdateUI.exe") + "\"", true);
            return this;
        }

        /// <summary>Waits for the program to end and returns its exit code, or null while it runs.</summary>
        public int? Exit(int seconds)
        {
            return program.WaitForExit(seconds * 1000) ? program.ExitCode : (int?)null;
        }

        public string Log
        {
            get
            {
                var logs = Path.Combine(folder, "Contoso Devices", "Logs", "FWDLUI");
                if (!Directory.Exists(logs)) return "";
                using (var stream = new FileStream(Directory.GetFiles(logs).Single(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }

        /// <summary>Waits until the log holds the text past the given position, and fails after the given time.</summary>
        public void Await(string text, int seconds = 20, int from = 0)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (Log.IndexOf(text, from, StringComparison.Ordinal) < 0)
            {
                Assert.True(DateTime.Now < until, "Not logged: " + text + "\n" + Log);
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            foreach (var process in tools.Concat(new[] { program }).Where(p => p != null))
            {
                if (!process.HasExited) process.Kill();
                process.Dispose();
            }
            Directory.Delete(folder, true);
        }
    }
}
