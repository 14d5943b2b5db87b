/*
 * Runs the built host as a real service under mono-service against a database port that never
 * answers, then checks its event log and its shutdown. The host's build output is copied to a
 * temporary folder. Its config is pointed at a loopback port whose listener closes each accepted
 * connection, and its event log goes to a folder inside the copy through MONO_EVENTLOG_TYPE. The
 * test polls those log files for the retry notice, sends a plain kill, and expects exit code 0 and
 * a stop message. The finally block kills any leftover process, stops the listener and deletes the
 * copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Tests
{
    public class HostTests
    {
        /// <summary>
        /// The built program under mono-service, with its database on a loopback port whose listener
        /// drops every connection: the start fails at the database, is logged with the retry notice,
        /// and SIGTERM stops the service cleanly.
        /// </summary>
        [Fact]
        public void ServiceLogsFailedDatabaseStartRetriesAndStopsOnTerm()
        {
            // Four levels up from the test output leads to the host's Debug net48 build folder, so
            // the host must already be built there before the test can copy it.
            var hostFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "host", "bin", "Debug", "net48"));
            var folder = Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (var file in Directory.GetFiles(hostFolder))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            var config = Path.Combine(folder, "TaskManagerHost.exe.config");
            // Both Replace calls need the exact element text; if the config is worded differently
            // the string stays unchanged and the service never reaches the listener.
            File.WriteAllText(config, File.ReadAllText(config).Replace("<Server>localhost</Server>", "<Server>127.0.0.1</Server>").Replace("<Name>Tasks</Name>", "<Name>Tasks</Name><Port>18602</Port>"));

            var listener = new TcpListener(IPAddress.Loopback, 18602);
            listener.Start();
            // The thread ends when listener.Stop in the finally block makes AcceptTcpClient throw
            // SocketException; as a background thread it cannot keep the test process alive.
            new Thread(() => { try { while (true) listener.AcceptTcpClient().Close(); } catch (SocketException) { } }) { IsBackground = true }.Start();
            Process service = null;
            try
            {
                var start = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(folder, "lock") + " TaskManagerHost.exe") { WorkingDirectory = folder, UseShellExecute = false };
                start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(folder, "eventlog");
                service = Process.Start(start);
                Func<string> log = () => Directory.Exists(Path.Combine(folder, "eventlog")) ? string.Join("\n", Directory.GetFiles(Path.Combine(folder, "eventlog"), "*.log", SearchOption.AllDirectories).OrderBy(f => f).Select(File.ReadAllText)) : "";
                // At most 600 polls 100 ms apart, about 60 s; a timeout is not reported here but
                // by the asserts that follow.
                for (var i = 0; i < 600 && !log().Contains("failed to start. Will retry automatically."); i++)
                    Thread.Sleep(100);
                Assert.Contains("System.Data.SqlClient.SqlException", log());
                Assert.Contains("failed to start. Will retry automatically.", log());
                Assert.False(service.HasExited);

                // kill with no signal option sends SIGTERM.
                Process.Start("kill", service.Id.ToString()).WaitForExit();
                Assert.True(service.WaitForExit(20000));
                Assert.Equal(0, service.ExitCode);
                Assert.Contains("stopped successfully", log());
            }
            finally
            {
                if (service != null && !service.HasExited)
                    service.Kill();
                listener.Stop();
                Directory.Delete(folder, true);
            }
        }
    }
}
