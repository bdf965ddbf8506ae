/*
 * Runs the QDNet example in one of three modes chosen by the arguments: genkeys builds a
 * QDNetServer with a password and exits, server starts a QDNetServer and sleeps forever, and
 * client connects a QDNetClient and turns each line of standard input into a text message, remote
 * procedure call, file transfer or stream write. Attach sets up server and client the same way,
 * printing library logs and job events to standard output. Streams holds one Job_Stream per peer
 * alias and is shared by the input loop and the job events.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using QDNet;

namespace QDNetExample
{
    /// <summary>
    /// RPC class of the example: returns its input text upper-cased.
    /// </summary>
    public class TextService : QDNetRPCClass
    {
        public void ToUpper()
        {
            ReturnObject = ((string)InputObject).ToUpper();
            Terminate();
        }
    }

    /// <summary>
    /// Console host of the QDNet library: starts a server, or a client that
    /// reads commands from standard input, one a line.
    /// </summary>
    class Program
    {
        static QDNetClient Client;
        /// <summary>
        /// one stream a peer, by the other side's alias
        /// </summary>
        static Dictionary<string, Job_Stream> Streams = new Dictionary<string, Job_Stream>();

        static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "genkeys")
            {
                new QDNetServer(0, true, args[1]);
                Console.WriteLine("keys written");
                return 0;
            }
            if (args.Length >= 2 && args[0] == "server")
                return RunServer(args);
            if (args.Length >= 4 && args[0] == "client")
                return RunClient(args);
            Console.WriteLine("usage: genkeys <password> | server <port> [<mode> [<version>]] | client <alias> <host> <port> [<mode> <pass phrase>]");
            return 1;
        }

        static int RunServer(string[] args)
        {
            Configuration.MyAlias = Configuration.MyServer;
            Configuration.ServerPort = int.Parse(args[1]);
            QDNetServer Server = new QDNetServer(args.Length > 2 ? int.Parse(args[2]) : 0, false, "");
            if (args.Length > 3)
            {
                Configuration.AutoUpdate = true;
                Configuration.Version = args[3];
            }
            Attach(Server);
            Server.Start();
            Console.WriteLine("server started on port " + Configuration.ServerPort);
            // Keeps the process alive; this mode ends only when it is killed.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        static int RunClient(string[] args)
        {
            Configuration.MyAlias = args[1];
            if (args.Length >= 6)
            {
                // Mode and pass phrase are taken only together; with five arguments the security
                // settings stay as they are.
                Configuration.SecureMode = int.Parse(args[4]);
                Configuration.PassPhrase = args[5];
            }
            Client = new QDNetClient(args[2], int.Parse(args[3]));
            Attach(Client);
            // Handlers go on before Start, since Start already begins authentication and Connected
            // is raised on the packet that completes it; the tests wait for this line.
            Client.Connected += delegate { Console.WriteLine("connected as " + Configuration.MyAlias); };
            Client.ConnectionClosed += delegate { Console.WriteLine("connection closed"); };
            Client.Start();

            string Line;
            while ((Line = Console.ReadLine()) != null)
            {
                string Command = Line.Split(' ')[0];
                // The last field keeps its spaces: with count 5, "rpc bob QDNetExample.TextService
                // ToUpper hello bob" splits into rpc, bob, the class, ToUpper and "hello bob". A
                // line with too few fields fails its length check and is reported as unknown,
                // while an empty line is ignored.
                string[] Words = Line.Split(' ', Command == "rpc" ? 5 : Command == "file" ? 4 : 3);
                if (Words.Length == 3 && Command == "text")
                    SendText(Words[1], Words[2]);
                else if (Words.Length == 5 && Command == "rpc")
                    CallRPC(Words[1], Words[2], Words[3], Words[4]);
                else if (Words.Length == 4 && Command == "file")
                    SendFile(Words[1], Words[2], Words[3]);
                else if (Words.Length == 3 && Command == "stream")
                    WriteStream(Words[1], Words[2]);
                else if (Line.Length > 0)
                    Console.WriteLine("unknown command: " + Line);
            }
            return 0;
        }

        /// <summary>
        /// Attaches the log output and the job events, and registers the RPC class.
        /// </summary>
        static void Attach(QDNetPeerBase PeerBase)
        {
            // Log messages go to standard output, where the tests look for them.
            PeerBase.LogOutputs += Console.WriteLine;
            // Maps each type's full name to this assembly, so TextService can be called as
            // QDNetExample.TextService.
            PeerBase.addAssembly(typeof(Program).Assembly);
            // CreateRPCClass calls this only when the listener's TypeName equals the activated
            // class's short type name; JobTests wait for the line it prints.
            PeerBase.ActivationListeners.Add(new ActivationListener(typeof(TextService),
                (RPCClass, Method) => Console.WriteLine("activated " + RPCClass.GetType().Name + "." + Method.Name)));
            PeerBase.OnCreateJob += JobCreated;
        }

        /// <summary>
        /// An incoming job: attaches to its events.
        /// </summary>
        static void JobCreated(Job CreatedJob)
        {
            if (CreatedJob is Job_FileTransmission File)
                File.FileTransmissionCompleted += (Sender, FileName) => Console.WriteLine("file received " + FileName + " from " + Sender);
            // An incoming stream is kept under its sender's alias, so a later stream command to
            // that alias writes back on the same job.
            if (CreatedJob is Job_Stream Stream)
                OpenStream(CreatedJob.SenderAlias, Stream);
        }

        static void OpenStream(string Alias, Job_Stream Stream)
        {
            // Replaces any earlier stream of that alias; every access to Streams takes this lock,
            // from the input loop and from JobCreated alike.
            lock (Streams) Streams[Alias] = Stream;
            // Reads up to int.MaxValue bytes and decodes them with Encoding.Default, the encoding
            // WriteStream uses to send.
            Stream.OnDataArrival += () => Console.WriteLine("stream from " + Alias + ": " + Encoding.Default.GetString(Stream.Read(int.MaxValue)));
        }

        /// <summary>
        /// Shared OnCancel handler of the rpc and file jobs; the tests look for its line with the
        /// cause name.
        /// </summary>
        static void Cancelled(Job CancelledJob, CancelCause Cause)
        {
            Console.WriteLine("job cancelled: " + Cause);
        }

        static void CallRPC(string Alias, string Class, string Method, string Text)
        {
            // true for the call started here; QDNetClient builds the called side's job with false
            // when an RPCHeader arrives.
            Job_RemoteProcedureCall Call = new Job_RemoteProcedureCall(Client, true, Configuration.MyAlias, Alias, Class, Method, Text);
            // A QDNetRPCError is printed with its description; any other result is printed as
            // text, such as HELLO BOB.
            Call.RPCCallback += (Sender, Data) => Console.WriteLine(Data is QDNetRPCError Error ? "rpc error: " + Error.ErrorDesc : "rpc returned: " + Data);
            Call.OnCancel += Cancelled;
        }

        static void WriteStream(string Alias, string Text)
        {
            Job_Stream Stream;
            // The first write to an alias creates the stream and registers it through OpenStream,
            // so replies on it are printed too.
            lock (Streams)
                if (!Streams.TryGetValue(Alias, out Stream))
                    OpenStream(Alias, Stream = new Job_Stream(Client, Configuration.MyAlias, Alias));
            Stream.Write(Encoding.Default.GetBytes(Text));
        }

        static void SendFile(string Alias, string LocalFile, string RemoteFile)
        {
            Job_FileTransmission File = new Job_FileTransmission(Client, true, Alias, LocalFile, RemoteFile);
            File.OnProgress += (Sender, Source, Destination, FullLength, Progress) => Console.WriteLine("file progress " + Progress + "/" + FullLength);
            File.FileTransmissionCompleted += (Receiver, FileName) => Console.WriteLine("file sent " + FileName + " to " + Receiver);
            File.OnCancel += Cancelled;
        }

        static void SendText(string Alias, string Text)
        {
            // Text goes straight into the server connection's outgoing queue as a single packet,
            // with no job or job id set; a receiving QDNetClient logs it as a TextMessage.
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
