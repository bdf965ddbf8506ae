/*
 * Tests the version check made when a client connects. Equal versions lead to nothing being sent,
 * while a differing server version sends update\QDNet.dll, which the client installs before
 * running again. For that test the client runs from its own temporary folder, which KillAllIn
 * clears before it is deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace QDNet.Tests
{
    public class UpdateTests
    {
        [Fact]
        public void EqualVersionIsCheckedAndNothingSent()
        {
            using Network N = new Network();
            Node Server = N.Server("0", Configuration.Version);
            Node Alice = N.Client("alice");

            Assert.True(Server.WaitFor("CheckedVersion: alice client version: 1.00 server version: 1.00"), Server.Output());
            Assert.True(Server.WaitFor("received alive response from alice"), Server.Output());
            // No fileprepare from the server and no transfer job on the client show that equal
            // versions trigger no update.
            Assert.Equal(0, Server.Count("sending fileprepare"));
            Assert.Equal(0, Alice.Count("Create Job_FileTransmission"));
        }

        [Fact]
        public void DifferingVersionReplacesTheDllAndRestartsTheClient()
        {
            string ClientDir = Directory.CreateTempSubdirectory("qdnet-client-").FullName;
            try
            {
                using Network N = new Network();
                // Copies only the example program and the two assemblies, so that the client's
                // QDNet.dll can be replaced without touching the test's own copy.
                foreach (string F in Directory.GetFiles(AppContext.BaseDirectory))
                    if (Path.GetFileName(F).StartsWith("example.") || F.EndsWith("QDNet.dll") || F.EndsWith("Formatters.dll"))
                        File.Copy(F, Path.Combine(ClientDir, Path.GetFileName(F)));
                // the update is the same assembly with bytes appended, so that it can be told apart
                byte[] Update = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "QDNet.dll")).Concat(new byte[] { 1, 2, 3, 4 }).ToArray();
                File.WriteAllBytes(Path.Combine(N.Dir, "update\\QDNet.dll"), Update);
                Node Server = N.Server("0", "2.00");

                Node Alice = N.Start(ClientDir, Path.Combine(ClientDir, "example.dll"), new[] { "client", "alice", "127.0.0.1", N.Port.ToString() });
                Assert.True(Alice.WaitFor("file received temp\\QDNet.dll from Server"), Alice.Output());
                Assert.True(Alice.WaitFor("connected as alice", 30, 2), Alice.Output());
                // The client's copy now holds the appended bytes, which proves the received file
                // was installed and not only saved under temp.
                Assert.Equal(Update, File.ReadAllBytes(Path.Combine(ClientDir, "QDNet.dll")));
                Assert.True(Server.WaitFor("alias alice registered", 30, 2), Server.Output());
                Server.Kill();
            }
            finally
            {
                KillAllIn(ClientDir);
                Directory.Delete(ClientDir, true);
            }
        }

        /// <summary>
        /// Kills every process whose command line names the folder, restarted ones included.
        /// </summary>
        static void KillAllIn(string Dir)
        {
            // Stops only after five passes in a row, 200 ms apart, find no match. Any kill sets
            // Quiet back to 0, so a process that restarts in the meantime is still caught.
            for (int Quiet = 0; Quiet < 5; Thread.Sleep(200))
            {
                Quiet++;
                foreach (Process P in Process.GetProcesses())
                {
                    string CommandLine = "";
                    // If the read throws an IOException, as for a process that has just ended, the
                    // line stays empty and the process is skipped.
                    try { CommandLine = File.ReadAllText("/proc/" + P.Id + "/cmdline"); } catch (IOException) { }
                    if (CommandLine.Contains(Dir) && P.Id != Environment.ProcessId)
                    {
                        Quiet = 0;
                        // Kills the whole process tree; an InvalidOperationException from a
                        // process that has already exited is ignored.
                        try { P.Kill(true); P.WaitForExit(5000); } catch (InvalidOperationException) { }
                    }
                }
            }
        }
    }
}
