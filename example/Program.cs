using System;
using System.Text;
using System.Threading;
using QDNet;

namespace QDNetExample
{
    /// <summary>
    /// Console host of the QDNet library: starts a server, or a client that
    /// reads commands from standard input, one a line.
    /// </summary>
    class Program
    {
        static QDNetClient Client;

        static int Main(string[] args)
        {
            if (args.Length >= 2 && args[0] == "server")
                return RunServer(args);
            if (args.Length >= 4 && args[0] == "client")
                return RunClient(args);
            Console.WriteLine("usage: server <port> | client <alias> <host> <port>");
            return 1;
        }

        static int RunServer(string[] args)
        {
            Configuration.MyAlias = Configuration.MyServer;
            QDNetServer Server = new QDNetServer(int.Parse(args[1]));
            Server.LogOutputs += Console.WriteLine;
            Server.Start();
            Console.WriteLine("server started on port " + Configuration.ServerPort);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        static int RunClient(string[] args)
        {
            Configuration.MyAlias = args[1];
            Client = new QDNetClient(args[2], int.Parse(args[3]));
            Client.LogOutputs += Console.WriteLine;
            Client.Connected += delegate { Console.WriteLine("connected as " + Configuration.MyAlias); };
            Client.ConnectionClosed += delegate { Console.WriteLine("connection closed"); };
            Client.Start();

            string Line;
            while ((Line = Console.ReadLine()) != null)
            {
                string[] Words = Line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                if (Words.Length == 3 && Words[0] == "text")
                    SendText(Words[1], Words[2]);
                else if (Words.Length > 0)
                    Console.WriteLine("unknown command: " + Line);
            }
            return 0;
        }

        static void SendText(string Alias, string Text)
        {
            Packet P = new Packet();
            P.SourceAlias = Configuration.MyAlias;
            P.DestinationAlias = Alias;
            P.ActionType = ActionType.TextMessage;
            P.DataBytes = Encoding.Default.GetBytes(Text);
            P.TransmissionLength = (uint)P.DataBytes.Length;
            Client.ClientPeer.Out_Q.Enqueue(P);
        }
    }
}
