/*
 * Runs example.dll processes for end-to-end tests. A Node starts one through dotnet with
 * redirected input and output, and collects every stdout and stderr line in a locked list that
 * Count and WaitFor search by substring. Network picks a free loopback port and a fresh temporary
 * folder, and starts the server and clients in that folder so relative file names resolve alike.
 * On Dispose it kills every started process and then deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace QDNet.Tests
{
    /// <summary>
    /// One process of the example (server or client), its output collected line by line.
    /// </summary>
    public sealed class Node
    {
        public Process Process;
        private readonly List<string> Lines = new List<string>();

        public Node(string WorkDir, string ExampleDll, params string[] Args)
        {
            // Shell execute is off, as redirecting the streams requires.
            ProcessStartInfo Info = new ProcessStartInfo("dotnet") { WorkingDirectory = WorkDir, UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            Info.ArgumentList.Add(ExampleDll);
            foreach (string A in Args) Info.ArgumentList.Add(A);
            Process = Process.Start(Info);
            // Handlers are attached before BeginOutputReadLine and BeginErrorReadLine, so no line
            // is missed; stderr is merged so that exceptions appear in Output.
            Process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Lines) Lines.Add(e.Data); };
            Process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (Lines) Lines.Add(e.Data); };
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
        }

        public int Count(string Text)
        {
            // Counts lines that contain the text anywhere, not only whole lines.
            lock (Lines) return Lines.FindAll(L => L.Contains(Text)).Count;
        }

        /// <summary>waits until Times lines hold the text</summary>
        public bool WaitFor(string Text, int Seconds = 30, int Times = 1)
        {
            // The deadline is checked only after a count falls short, so text that is already
            // present returns true at once.
            DateTime End = DateTime.Now.AddSeconds(Seconds);
            while (Count(Text) < Times)
            {
                if (DateTime.Now > End) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void Send(string Line)
        {
            Process.StandardInput.WriteLine(Line);
            // Flushed so the process gets the command right away.
            Process.StandardInput.Flush();
        }

        public string Output()
        {
            lock (Lines) return string.Join("\n", Lines);
        }

        public void Kill()
        {
            // Kills the whole process tree; an InvalidOperationException is ignored so Dispose can
            // go on to the next node.
            try { Process.Kill(true); Process.WaitForExit(5000); } catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// A server and its clients in a working folder of their own; disposing kills them all.
    /// </summary>
    public sealed class Network : IDisposable
    {
        public static readonly string ExampleDll = Path.Combine(AppContext.BaseDirectory, "example.dll");
        public readonly string Dir = Directory.CreateTempSubdirectory("qdnet-").FullName;
        public readonly int Port;
        private readonly List<Node> Nodes = new List<Node>();

        public Network()
        {
            // Port 0 lets the system choose a free port; the listener is stopped again so the
            // server can bind it.
            TcpListener L = new TcpListener(IPAddress.Loopback, 0);
            L.Start();
            Port = ((IPEndPoint)L.LocalEndpoint).Port;
            L.Stop();
        }

        public Node Start(string WorkDir, params string[] Args)
        {
            return Start(WorkDir, ExampleDll, Args);
        }

        public Node Start(string WorkDir, string Dll, string[] Args)
        {
            Node N = new Node(WorkDir, Dll, Args);
            lock (Nodes) Nodes.Add(N);
            return N;
        }

        /// <summary>starts the server and waits until it serves</summary>
        public Node Server(params string[] Extra)
        {
            // Extra arguments follow the port, as mode and version.
            List<string> Args = new List<string> { "server", Port.ToString() };
            Args.AddRange(Extra);
            Node S = Start(Dir, Args.ToArray());
            Assert.True(S.WaitFor("server started"), S.Output());
            return S;
        }

        /// <summary>starts a client; with Connect it waits until it is authenticated</summary>
        public Node Client(string Alias, bool Connect = true, params string[] Extra)
        {
            List<string> Args = new List<string> { "client", Alias, "127.0.0.1", Port.ToString() };
            Args.AddRange(Extra);
            Node C = Start(Dir, Args.ToArray());
            // Waits for the line printed on Connected, 30 seconds by default.
            if (Connect) Assert.True(C.WaitFor("connected as " + Alias), C.Output());
            return C;
        }

        public void Dispose()
        {
            lock (Nodes) foreach (Node N in Nodes) N.Kill();
            // An IOException while deleting is ignored.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
