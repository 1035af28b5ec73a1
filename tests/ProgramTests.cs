using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The game-client stand-in is seen by every running program, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FensaNex.Tests
{
    public class ProgramTests : IDisposable
    {
        // Program.exe and the player stand-in are copied here by the project references.
        private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A fresh random directory per test instance, so status and command files from different
        /// tests never mix.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private readonly List<Process> started = new List<Process>();
        private readonly List<string> output = new List<string>();

        public void Dispose()
        {
            foreach (Process p in started)
            {
                // Errors are swallowed because a process may exit between the HasExited check and
                // Kill.
                try { if (!p.HasExited) p.Kill(); } catch { }
            }
        }

        private string Status()
        {
            // Null while the program has not yet written the file, or while it cannot be read, so
            // polling callers just try again.
            try { return File.ReadAllText(Path.Combine(dir, "radio_status.txt")); } catch { return null; }
        }

        private string[] Lines()
        {
            // Output lines are added on reader threads, so a snapshot is copied under the same
            // lock the handler uses.
            lock (output) return output.ToArray();
        }

        private Process Start(string file, string arguments)
        {
            Process p = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            started.Add(p);
            // The handler is attached before BeginOutputReadLine so that no early line is missed.
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            p.BeginOutputReadLine();
            return p;
        }

        private Process StartProgram(string exeDir)
        {
            // The program gets the command file's path as its only argument, and the status file
            // is looked for in that same directory.
            return Start("mono", "\"" + Path.Combine(exeDir, "Program.exe") + "\" \"" + Path.Combine(dir, "cmd.txt") + "\"");
        }

        private static void RunMain(params string[] args)
        {
            // Main is private and static, so it is found with NonPublic and Static binding flags
            // and invoked with a null target.
            Type.GetType("FensaNex.Program, Program").GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { args });
        }

        private void Command(params string[] lines)
        {
            File.WriteAllLines(Path.Combine(dir, "cmd.txt"), lines);
        }

        private static void WaitFor(Func<bool> done)
        {
            // Polls every 100 ms and fails the test once 30 seconds have passed without the
            // condition becoming true.
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void StartsOnlyWithACommandFile()
        {
            string before = Environment.CurrentDirectory;
            Environment.CurrentDirectory = dir;
            try { RunMain(); } finally { Environment.CurrentDirectory = before; }
            // Run with no arguments from inside the empty directory, Main must leave no file
            // behind.
            Assert.Empty(Directory.GetFileSystemEntries(dir));

            StartProgram(BaseDir);
            WaitFor(() => Status() == "state=ready");
        }

        [Fact]
        public void SecondInstanceStepsAside()
        {
            // Mono's named mutexes are seen only inside one process, so the first instance is this one.
            using (Mutex held = new Mutex(true, "WelvotroGlobalRadioPlayer_Mutex_v1"))
            {
                RunMain(Path.Combine(dir, "cmd.txt"));
                held.ReleaseMutex();
            }
            Assert.Equal("state=already_running", Status());
        }

        [Fact]
        public void CommandFileDrivesThePlayer()
        {
            Start("bash", "\"" + BaseDir + "../../../../stubs/otclient.sh\"");
            StartProgram(BaseDir);
            WaitFor(() => Status() == "state=ready");

            Command("url=http://example.test/a", "playing=1", "volume=55");
            WaitFor(() => Status() == "state=playing|url=http://example.test/a");

            // A volume change alone plays nothing anew; it is held to 100, and a volume that is
            // not a number and a line without '=' change nothing.
            Command("url=http://example.test/a", "playing=1", "volume=250", "volume=loud", "mute");
            WaitFor(() => Array.IndexOf(Lines(), "volume=100") >= 0);

            // Three ways to stop: enabled=0 wins even when playing=1 is given, a url line without
            // playing=1 stops, and an empty url stops even with playing=1.
            string[][] stops = { new[] { "enabled=0", "url=http://example.test/b", "playing=1" }, new[] { "url=http://example.test/b" }, new[] { "url=", "playing=1" } };
            foreach (string[] stop in stops)
            {
                Command("url=http://example.test/b", "playing=1");
                WaitFor(() => Status() == "state=playing|url=http://example.test/b");
                Command(stop);
                WaitFor(() => Status() == "state=stopped");
            }

            // The opening volume=20 comes at startup. Volume is set before the URL, and each stop
            // case first replays b.
            string[] expected = { "volume=20", "volume=55", "URL=http://example.test/a", "play", "volume=100",
                "URL=http://example.test/b", "play", "stop", "URL=http://example.test/b", "play", "stop", "URL=http://example.test/b", "play", "stop" };
            Assert.Equal(expected, Lines());
        }

        [Fact]
        public void ReportsAMissingPlayer()
        {
            // A copy with no player stand-in beside it.
            File.Copy(Path.Combine(BaseDir, "Program.exe"), Path.Combine(dir, "Program.exe"));
            Process program = StartProgram(dir);
            WaitFor(() => program.HasExited);
            Assert.Matches("^error=init:.+", Status());
        }

        [Fact]
        public void EndsWhenTheGameClientIsGone()
        {
            Process program = StartProgram(BaseDir);
            WaitFor(() => Status() == "state=ready");
            Stopwatch watch = Stopwatch.StartNew();
            WaitFor(() => program.HasExited);
            // WaitForExit with no timeout also waits for redirected output to drain, so Lines is
            // complete before it is compared.
            program.WaitForExit();
            Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(5), "left before its grace");
            Assert.Equal(new[] { "volume=20", "stop", "stop", "close" }, Lines());
        }
    }
}
