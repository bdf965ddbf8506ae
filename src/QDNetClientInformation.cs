using System;
using System.Diagnostics;
using System.IO;

namespace QDNet
{
    /// <summary>
    /// RPC class through which the server updates a client (see ClientUpdate).
    /// </summary>
    public class QDNetClientInformation : QDNetRPCClass
    {
        /// <summary>
        /// Returns the client's version.
        /// </summary>
        public void GetVersion()
        {
            ReturnObject = Configuration.Version;
            Terminate();
        }

        /// <summary>
        /// Moves the received temp\QDNet.dll in place of the loaded QDNet assembly,
        /// starts the client program again with its own command line and ends this process.
        /// </summary>
        public void UpdateRestart()
        {
            PeerBase.Log(3, "QDNetClientInformation.UpdateRestart: updating and restarting");
            File.Move("temp\\QDNet.dll", typeof(QDNetClientInformation).Assembly.Location, true);

            // the first argument is the program's assembly, which the dotnet host must be given again
            string[] Args = Environment.GetCommandLineArgs();
            ProcessStartInfo Restart = new ProcessStartInfo(Environment.ProcessPath);
            bool Hosted = Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet";
            for (int i = Hosted ? 0 : 1; i < Args.Length; i++)
                Restart.ArgumentList.Add(Args[i]);
            Process.Start(Restart);
            Environment.Exit(0);
        }
    }
}
