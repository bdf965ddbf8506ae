using System;
using System.Timers;
using System.Collections;
using System.Net.Sockets;
using System.Reflection;

namespace QDNet
{
    /// <summary>
    /// This instance enables a system to receive incoming peer-to-peer connections
    /// and assumes the role of the server instance.
    /// Only one instance of QDNetServer is allowed.
    /// </summary>
    public class QDNetServer : QDNetPeerBase
    {
        TcpListener Listener;
        private Queue Q_AcceptedPeers = new Queue();
        private Queue Q_KickPeers = new Queue();
        /// <summary>
        /// AliasPeer and PeerAlias are the two directions of one mapping; KleenUpPeer removes both
        /// entries together.
        /// </summary>
        public Hashtable AliasPeer = new Hashtable();
        public Hashtable PeerAlias = new Hashtable();
        public QDNetServerStatistics Statistics = new QDNetServerStatistics();
        public ServerSecurity ServerSecurity;
        private Timer CheckTimer;

        /// <summary>
        /// Creates an instance of QDNetServer and
        /// starts listening on the configured network port.
        /// </summary>
        public QDNetServer()
        {
            internalStart();
        }

        /// <summary>
        /// Creates an instance of QDNetServer and
        /// starts listening on the specified network port.
        /// </summary>
        /// <param name="Port">The network port to open the QDNetServer scoket.</param>
        public QDNetServer(int Port)
        {
            // Overwrites the static Configuration.ServerPort, which every later reader of the
            // setting sees.
            Configuration.ServerPort = Port;
            internalStart();
        }

        private void internalStart()
        {
            // Listens on every local IPv4 address at ServerPort. Start throws if the port is
            // already in use.
            Listener = new TcpListener(Configuration.ServerPort);
            Listener.Start();
        }

        /// <summary>
        /// Special constructor for servers accepting User/Password or
        /// SystemKey/SystemPassword authentication.
        /// </summary>
        /// <param name="SecureMode"></param>
        /// <param name="GenSysKeys"></param>
        /// <param name="Password"></param>
        public QDNetServer(int SecureMode, bool GenSysKeys, string Password)
        {
            // With GenSysKeys true, this constructor only generates the system keys from Password
            // and opens no listener.
            Configuration.SecureMode = SecureMode;
            if (GenSysKeys == false)
            {
                internalStart();
            }
            else
            {
                new CryptoManager(this).GenSystemKeys(Password);
            }
        }

        /// <summary>
        /// Starts serving clients
        /// </summary>
        public void Start()
        {
            // add the server itself to the asm list, so we can easily use local dlls for remoting...
            addAssembly(Assembly.GetAssembly(this.GetType()));

            Log(2, "QDNetServer.Start: Starting ServerSecurity");
            // Must be created before accepting, because every accepted peer is given
            // ServerSecurity.Crypto.
            ServerSecurity = new ServerSecurity(this, Configuration.SecureMode);

            StartAcceptor();
            
            CheckTimer = new Timer(Configuration.TimeoutCheckInterval);
            CheckTimer.Elapsed += new ElapsedEventHandler(CheckTimer_Elapsed);
            CheckTimer.Start();
        }

        /// <summary>
        /// Asks each authenticated peer whether it is alive.
        /// </summary>
        private void CheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Iterates over a copy, so peers joining or leaving meanwhile do not disturb the loop.
            // Only authenticated peers are asked.
            foreach (QDNetPeer Peer in Peers.ToArray())
                if (Peer.Authenticated)
                    Peer.Out_Q.Enqueue(AlivePacket.AliveQuestion(Peer.Alias));
        }

        private void StartAcceptor()
        {
            // the iteratively called callback opens the listeners endpoint threads in the 
            // runtime's process pool
            Listener.BeginAcceptTcpClient(new AsyncCallback(ListenerCallBack), Listener);
            Log(3, "QDNetServer.StartAcceptor: waiting for asynch client connection...");
        }

        /// <summary>
        /// The next accept is posted only at the end of this callback, so exactly one accept is
        /// pending at a time.
        /// </summary>
        private void ListenerCallBack(IAsyncResult result)
        {
            // create new Peer object with network stream
            // add it to the peer list
            // open a relaying peer reader
            QDNetPeer NewPeer = new QDNetPeer(
                (result.AsyncState as TcpListener).EndAcceptTcpClient(result),
                this,
                ServerSecurity.Crypto);
            // Handlers are attached before Initialize starts reading, so no packet can arrive
            // without a handler.
            NewPeer.PacketArrival += new D_PacketArrival(Peer_PacketArrival);
            NewPeer.HeartBeat += new D_HeartBeat(Peer_HeartBeat);
            NewPeer.ConnectionClosed += new D_ConnectionClosed(Peer_ConnectionClosed);

            Peers.Add(NewPeer);
            Log(3, "QDNetServer.JoinNewPeers: peer joined at " + NewPeer.Connection.Client.RemoteEndPoint.ToString());
            NewPeer.Initialize();

            Log(0, "QDNetServer.ListenerCallBack: new client accepted");
            // FRENCH SALAT - ADD NEW CLIENT & CALL ME BACK
            Listener.BeginAcceptTcpClient(new AsyncCallback(ListenerCallBack), Listener);
        }

        void Peer_ConnectionClosed(QDNetPeer Peer)
        {
            KleenUpPeer(Peer);
        }

        void Peer_PacketArrival(Packet P, QDNetPeer PB)
        {
            Log(01, "QDNetServer.PacketArrival: Src="+P.SourceAlias+" Dst:"+P.DestinationAlias+
                " Action="+P.ActionType+" Job="+P.JobID);
            // Until a peer is authenticated, all its packets go to
            // ServerSecurity.AuthenticatePeer, and nothing from it is relayed or handled.
            if (PB.Authenticated)
            {
                // Relayed packets always carry the alias the peer authenticated as, whatever its
                // header claimed.
                P.SourceAlias = PB.Alias; // the sender is the peer the packet came from
                if (P.DestinationAlias != Configuration.MyAlias)
                {
                    if (AliasPeer[P.DestinationAlias] == null)
                    {
                        Log(01, "QDNetServer.PacketArrival: destination not reachable: " + P.DestinationAlias);
                        // The cancel goes back to the sender of the undeliverable packet.
                        CancelJob(P.JobID, P.SourceAlias, CancelCause.DestinationUnreachable);
                        // send back Job Abort with: destination is unreachable currently
                    }
                    else
                    {
                        // A packet addressed to its own sender is cancelled instead of being
                        // looped back.
                        if (P.SourceAlias != P.DestinationAlias)
                        {
                            // NOW RELAY FROM SCHEMA
                            // FIND SERVER BY PEERALIAS AND QUEUE PACKET
                            // (EVLT PUT DJ ON THE QUEUE FIRST...)
                            Log(01, "QDNetServer.PacketArrival: destination " + P.DestinationAlias + " found -> delegate.");
                            QDNetPeer DstPeer = ((QDNetPeer)AliasPeer[P.DestinationAlias]);
                            DstPeer.Out_Q.Enqueue(P);
                        }
                        else
                        {
                            CancelJob(P.JobID, P.SourceAlias, CancelCause.DestinationUnreachable);
                        }
                        // relay it if possible or send an abort otherwise
                    }
                }
                else
                {
                    if (P.ActionType == ActionType.GiveMeJobID)
                    {   // 2) I Give THEE AN JID
                        // (for clients inside this server only)
                        // ONLY CLIENTS FROM WITHIN THIS SERVER CAN REQUEST JOBS FROM HERE
                        Log(2, "JID Request FROM " + P.SourceAlias + " JID=" + P.JobID);
                        // Keeps the JobID from the request, so the answer is matched to the job
                        // that asked.
                        Job_HereYourJobID OJ = new Job_HereYourJobID(this, P.SourceAlias, P.JobID);
                        OJ.JobID = P.JobID;
                        ActiveJobs[OJ.JobID] = OJ;
                    }
                    else
                    {
                        // all packets sent are used to hold the connection
                        if (P.ActionType == ActionType.IamAlive)
                        {
                            // do nothing (received alive response)
                            Log(1, "QDNetServer.PacketArrival: received alive response from " + P.SourceAlias);
                            // Any alive answer resets this peer's timeout counters.
                            PB.LastGoodWrite = DateTime.Now;
                            PB.CountPacketWriteErrors = 0;
                            PB.CountAliveTries = 0;
                        }
                        else
                        {
                            if (P.ActionType == ActionType.TextMessage)
                            {
                                Log(3, "QDNetServer.PacketArrival: TextMessage <" + System.Text.UTF8Encoding.Default.GetString(P.DataBytes) + ">");
                            }
                            else
                            {
                                // A packet for a known job refreshes it with Touch before the job
                                // receives the packet.
                                if ((ActiveJobs[P.JobID]) != null)
                                {
                                    IPacketInterface J = ((IPacketInterface)ActiveJobs[P.JobID]);
                                    Touch((Job)ActiveJobs[P.JobID]);
                                    J.PutPacket(this, P);
                                }
                                else
                                {
                                    // Only an RPCHeader can create a job. Other packets for
                                    // unknown job ids are dropped.
                                    if (P.ActionType == ActionType.RPCHeader)
                                    {
                                        // here we have an new incoming RPC on the updates server
                                        // create a callable rpc job object on the fly to handle streaming
                                        Log(3, "QDNetClient.PacketArrival: Create Job_RPC");
                                        // Created as the receiving side with empty class and
                                        // method names; the RPCHeader packet is passed to it right
                                        // after.
                                        Job_RemoteProcedureCall NewJob = new Job_RemoteProcedureCall(
                                            this, false,
                                            P.SourceAlias, Configuration.MyAlias,
                                            "", "", null);
                                        // overwrite JID, save & delegate
                                        NewJob.JobID = P.JobID;
                                        ActiveJobs[NewJob.JobID] = NewJob;
                                        (NewJob as IPacketInterface).PutPacket(this, P);
                                        NewJob.AliveSince = DateTime.Now;
                                        // keep this job...
                                        Touch(NewJob);
                                        CreatedJob(NewJob);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Only a Success result leads on, optionally starting a client update for the new
                // peer.
                if (ServerSecurity.AuthenticatePeer(PB, P) == AuthenticationResults.Success)
                {
                    // proceed if session is unencrypted... (it is established now)
                    if (Configuration.AutoUpdate == true)
                    {
                        // updater (inside the PeerConnectedEvent)
                        ClientUpdate CU = new ClientUpdate(this, true, PB.Alias);
                    }
                }
            }
        }

        /// <summary>
        /// Called from any peer's send path while its queue is short. It drains one packet from
        /// every active job and routes each by DestinationAlias, not to the calling peer.
        /// </summary>
        void Peer_HeartBeat(QDNetPeer Peer)
        {
            try
            {
                lock (ActiveJobs)
                {
                    foreach (System.Collections.DictionaryEntry DE in ActiveJobs)
                    {
                        IPacketInterface J = (IPacketInterface)DE.Value;
                        Packet P = J.GetPacket(this);
                        if (P != null)
                        {
                            QDNetPeer DstPeer = AliasPeer[P.DestinationAlias] as QDNetPeer;
                            if (DstPeer != null) DstPeer.Out_Q.Enqueue(P);
                            else ((Job)DE.Value).Cancel(CancelCause.DestinationUnreachable);
                        }
                    }
                }
            }
            catch { }
        }

        private void Peer_CollectGarbage() // is run within synch
        {
            ArrayList Kill = new ArrayList();
            foreach (DictionaryEntry DE in ActiveJobs)
            {
                Job J = (Job)DE.Value;
                if (J.Garbage == true)
                    Kill.Add(DE.Key);
            }
            foreach (UInt64 Key in Kill)
                ActiveJobs.Remove(Key);
        }

        private UInt64 LastJobID = 0;

        /// <summary>
        /// Hands out the next job id; the server hands out all job ids.
        /// </summary>
        internal UInt64 NextJobID()
        {
            // Interlocked, so concurrent requests never get the same id. The first id is 1,
            // leaving 0 to job-less packets such as alive and auth.
            return System.Threading.Interlocked.Increment(ref LastJobID);
        }

        internal override void RequireJobID(D_JobID Callback)
        {
            // The server answers at once, with no round trip.
            Callback(NextJobID());
        }

        /// <summary>
        /// Cancels are queued only to a connected alias; for an unknown alias the cancel is
        /// dropped.
        /// </summary>
        public override void CancelJob(UInt64 JobID, string Alias, CancelCause CC)
        {
            QDNetPeer Peer = (QDNetPeer)AliasPeer[Alias];
            if (Peer != null) Peer.Out_Q.Enqueue(CancelJobPacket.CancelPacket(JobID, Alias, CC));
        }

        /// <summary>
        /// Also handles a peer that never authenticated: it has no PeerAlias entry and is only
        /// removed from Peers and closed.
        /// </summary>
        public void KleenUpPeer(QDNetPeer Peer)
        {
            Log(03, "QDNetServer.KleenUpPeer: close connection");
            if (PeerAlias[Peer] != null)
            {
                string Alias = PeerAlias[Peer].ToString();
                PeerAlias.Remove(Peer);
                AliasPeer.Remove(Alias);
            }
            Peers.Remove(Peer);
            // Closing the TcpClient also closes its stream, which ends the pending reads and
            // writes on it.
            Peer.Connection.Close(); // bye bye
        }
    }
}
