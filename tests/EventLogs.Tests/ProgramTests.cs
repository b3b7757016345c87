/*
 * Runs the built console program under mono as an end-to-end test and checks its printed entry
 * blocks. xUnit builds a new instance for each test, so the constructor points Mono's local-file
 * event log at a new random folder and registers the sources there. Run starts the program with
 * that environment and collects its standard output. WriteUntilPrinted then acts as a handshake:
 * it confirms each listed source is being watched before the test entries are written. It runs
 * again afterwards to confirm they have all been printed. Run then closes standard input and
 * checks the exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace EventLogs.Tests
{
    /// <summary>
    /// Starts the built EventLogs.exe under mono, as a user does, against Mono's local-file event log in a fresh folder
    /// </summary>
    public class ProgramTests
    {
        public ProgramTests()
        {
            // The variable is set before Process.Start, so the child process inherits it and reads
            // the same log store.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            EventLog.CreateEventSource("sourcea", "Application");
            EventLog.CreateEventSource("sourceb", "Application");
            EventLog.CreateEventSource("sourced", "Application");
            EventLog.CreateEventSource("sourcec", "System");
        }

        [Fact]
        public void WatchPrintsNewEntriesOfTheListedSourcesOnly()
        {
            EventLog.DeleteEventSource("System"); //a log need not be a source of its own name
            // One listening source per log is enough for the handshake: sourcea covers Application
            // and sourcec covers System, while sourced's entry must never appear.
            string output = Run("\"Application=sourcea,sourceb;System=sourcec\"", new[] { "sourcea", "sourcec" },
                ("sourced", EventLogEntryType.Information, "not listed"),
                ("sourceb", EventLogEntryType.Information, "started"),
                ("sourcec", EventLogEntryType.Warning, "disk low"));

            Assert.Contains("SOURCE=sourceb", output);
            // Checks the line order inside a printed block: begin marker, then SOURCE, then DATE.
            Assert.Contains("--BEGIN EVT LOG--" + Environment.NewLine + "SOURCE=sourcec" + Environment.NewLine + "DATE=", output);
            Assert.Contains("TYPE=Warning" + Environment.NewLine + "MESSAGE=disk low" + Environment.NewLine + "--END EVT LOG--", output);
            Assert.DoesNotContain("not listed", output);
        }

        [Fact]
        public void TypeFilterKeepsOnlyTheListedTypes()
        {
            // Handshake entries are written as Error, so they pass this filter, while the
            // Information entry must be dropped.
            string output = Run("-type=error,warning Application=sourceb", new[] { "sourceb" },
                ("sourceb", EventLogEntryType.Information, "started"),
                ("sourceb", EventLogEntryType.Warning, "disk low"));

            Assert.Contains("MESSAGE=disk low", output);
            Assert.DoesNotContain("started", output);
        }

        [Fact]
        public void MistakesPrintAnError()
        {
            // These calls list no sources, so Run only closes input and waits for the program to
            // exit.
            Assert.Contains("ERROR: Invalid number of arguments", Run(""));
            Assert.Contains("Invalid type: fatal", Run("-type=fatal Application=sourcea"));
            Assert.Contains("ERROR: Source Nolog does not exist", Run("Nolog=sourcea"));
        }

        /// <summary>
        /// Runs the program; writes an error entry of each listening source until the program prints it (it listens by then),
        /// then the entries, then again until each is printed, and ends the program by closing its input
        /// </summary>
        static string Run(string args, string[] listeningSources = null, params (string Source, EventLogEntryType Type, string Message)[] entries)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EventLogs.exe") + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            var output = new StringBuilder();
            using (Process program = Process.Start(start))
            {
                // The handler runs on another thread, so every access to the builder is locked.
                program.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
                program.BeginOutputReadLine();
                foreach (string source in listeningSources ?? new string[0])
                    WriteUntilPrinted(output, source, "ready " + source);
                foreach (var entry in entries)
                    EventLog.WriteEntry(entry.Source, entry.Message, entry.Type);
                foreach (string source in listeningSources ?? new string[0])
                    WriteUntilPrinted(output, source, "done " + source);
                // Closing standard input is what ends the program.
                program.StandardInput.Close();
                Assert.True(program.WaitForExit(20000));
                // The timed wait can return before the asynchronous output handlers finish, but
                // this parameterless wait also waits for redirected output to reach its end.
                program.WaitForExit();
                Assert.Equal(0, program.ExitCode);
            }
            return output.ToString();
        }

        static void WriteUntilPrinted(StringBuilder output, string source, string message)
        {
            // Up to 100 tries 200 ms apart, about 20 seconds. Rewriting covers entries written
            // before the program starts watching.
            for (int i = 0; i < 100; i++)
            {
                EventLog.WriteEntry(source, message, EventLogEntryType.Error);
                Thread.Sleep(200);
                lock (output)
                    if (output.ToString().Contains("MESSAGE=" + message))
                        return;
            }
            throw new TimeoutException("Not printed: " + message);
        }
    }
}
