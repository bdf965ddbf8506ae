/*
 * Connects to a server, authenticates, and then routes each arriving packet: authentication
 * answers until the peer is authenticated, then alive checks, job id answers, cancels, text
 * messages, packets of known jobs, and last the opening packets that create new jobs. Outgoing
 * traffic goes through ClientPeer.Out_Q, filled directly by alive answers, job id requests and
 * cancels, and on each heartbeat by polling every active job's GetPacket. Job ids come from the
 * server: RequireJobID stores a callback under a random key, and the HereYourJobID answer carrying
 * that key hands the id to it.
 */
using System;
using System.Collections;
using System.Net.Sockets;
using System.Reflection;

namespace QDNet
{
    /// <summary>
    /// This instance connects a system to a QDNetServer under Configuration.MyAlias
    /// and assumes the role of a client.
    /// </summary>
    public class QDNetClient : QDNetPeerBase
    {
        public QDNetPeer ClientPeer;
        public ClientSecurity ClientSecurity;
        /// <summary>
        /// raised once the server has authenticated this client
        /// </summary>
        public event D_ClientConnection Connected;
        /// <summary>
        /// raised when the connection to the server is closed
        /// </summary>
        public event D_ConnectionClosed ConnectionClosed;
        private string ServerHost;
        private int ServerPort;
        /// <summary>
        /// job id requests waiting for the server's answer, by request key
        /// </summary>
        private Hashtable JobIDRequests = new Hashtable();
        private Random RequestKeys = new Random();

        /// <summary>
        /// Creates a client for the server at the given host and port.
        /// </summary>
        /// <param name="Host">server host</param>
        /// <param name="Port">server port</param>
        public QDNetClient(string Host, int Port)
        {
            ServerHost = Host;
            ServerPort = Port;
        }

        /// <summary>
        /// Connects to the server and authenticates.
        /// </summary>
        public void Start()
        {
            addAssembly(Assembly.GetAssembly(this.GetType()));

            ClientSecurity = new ClientSecurity(this, Configuration.SecureMode);
            ClientPeer = new QDNetPeer(new TcpClient(ServerHost, ServerPort), this, ClientSecurity.Crypto);
            ClientPeer.PacketArrival += new D_PacketArrival(ClientPeer_PacketArrival);
            ClientPeer.HeartBeat += new D_HeartBeat(ClientPeer_HeartBeat);
            ClientPeer.ConnectionClosed += new D_ConnectionClosed(ClientPeer_ConnectionClosed);
            Peers.Add(ClientPeer);
            Log(3, "QDNetClient.Start: connected to " + ServerHost + ":" + ServerPort);
            // Authentication starts last, after the peer is initialized and its events are wired,
            // so the server's answer reaches ClientPeer_PacketArrival.
            ClientPeer.Initialize();

            ClientSecurity.Authenticate();
        }

        void ClientPeer_ConnectionClosed(QDNetPeer Peer)
        {
            Log(3, "QDNetClient.ConnectionClosed: connection to server closed");
            Peer.Connection.Close();
            if (ConnectionClosed != null) ConnectionClosed(Peer);
        }

        void ClientPeer_PacketArrival(Packet P, QDNetPeer PB)
        {
            Log(01, "QDNetClient.PacketArrival: Src=" + P.SourceAlias + " Dst:" + P.DestinationAlias +
                " Action=" + P.ActionType + " Job=" + P.JobID);
            // Until authenticated, every packet goes to AuthenticationAnswer; Connected is raised
            // on the packet after which Authenticated is true, and later packets skip this branch
            // while it stays true.
            if (!PB.Authenticated)
            {
                ClientSecurity.AuthenticationAnswer(P, this);
                if (PB.Authenticated && Connected != null) Connected(this);
            }
            else if (P.ActionType == ActionType.AreYouAlive)
                PB.Out_Q.Enqueue(AlivePacket.AliveAnswer());
            else if (P.ActionType == ActionType.HereYourJobID)
            {
                D_JobID Callback;
                lock (JobIDRequests)
                {
                    // Both keys are boxed UInt64, so the Hashtable matches them by value; a key
                    // boxed as any other integer type would not be found.
                    Callback = (D_JobID)JobIDRequests[P.JobID];
                    JobIDRequests.Remove(P.JobID);
                }
                // An unknown or already answered key finds no callback, and the answer is dropped.
                if (Callback != null) Callback(BitConverter.ToUInt64(P.DataBytes, 0));
            }
            else if (P.ActionType == ActionType.CancelJob)
            {
                Job J = (Job)ActiveJobs[P.JobID];
                Log(3, "QDNetClient.PacketArrival: job " + P.JobID + " cancelled");
                // The cause is the first 4 bytes of the data read as an Int32; a job that is no
                // longer active is only logged.
                if (J != null) J.Cancel((CancelCause)BitConverter.ToInt32(P.DataBytes, 0));
            }
            else if (P.ActionType == ActionType.TextMessage)
                Log(3, "QDNetClient.PacketArrival: TextMessage <" + System.Text.Encoding.Default.GetString(P.DataBytes) + ">");
            else if (ActiveJobs[P.JobID] != null)
            {
                // Refreshes AliveSince before handing the packet to the job.
                Touch((Job)ActiveJobs[P.JobID]);
                ((IPacketInterface)ActiveJobs[P.JobID]).PutPacket(this, P);
            }
            else
            {
                // An unknown job id starts a job only for RPCHeader, PrepareSendFile or
                // StreamInit; a packet with any other action is dropped.
                Job NewJob = null;
                if (P.ActionType == ActionType.RPCHeader)
                    NewJob = new Job_RemoteProcedureCall(this, false, P.SourceAlias, Configuration.MyAlias, "", "", null);
                else if (P.ActionType == ActionType.PrepareSendFile)
                    NewJob = new Job_FileTransmission(this, false, Configuration.MyAlias, "", "");
                else if (P.ActionType == ActionType.StreamInit)
                    NewJob = new Job_Stream(this, P.SourceAlias, P.DestinationAlias);
                if (NewJob != null)
                {
                    Log(3, "QDNetClient.PacketArrival: Create " + NewJob.GetType().Name);
                    // keep the sender's job id
                    NewJob.JobID = P.JobID;
                    // Registered before the opening packet is handled and before OnCreateJob, so
                    // later packets with this id find the job.
                    lock (ActiveJobs) ActiveJobs[NewJob.JobID] = NewJob;
                    ((IPacketInterface)NewJob).PutPacket(this, P);
                    Touch(NewJob);
                    // Program attaches its completion and stream handlers here, after the job has
                    // taken its first packet.
                    CreatedJob(NewJob);
                }
            }
        }

        void ClientPeer_HeartBeat(QDNetPeer Peer)
        {
            try
            {
                // The lock is held for the whole pass, so registering a new job in PacketArrival
                // waits until it ends; any exception ends the pass without propagating.
                lock (ActiveJobs)
                {
                    foreach (DictionaryEntry DE in ActiveJobs)
                    {
                        Packet P = ((IPacketInterface)DE.Value).GetPacket(this);
                        if (P != null) ClientPeer.Out_Q.Enqueue(P);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Asks the server for a job id. The request key has its top bit set,
        /// so it collides with no id the server hands out.
        /// </summary>
        internal override void RequireJobID(D_JobID Callback)
        {
            UInt64 Key;
            lock (JobIDRequests)
            {
                // NextInt64 is never negative, so the OR puts the key between 2^63 and 2^64 - 1;
                // for example, 0x123 becomes 0x8000000000000123. The lock also covers Random,
                // which is not thread-safe.
                Key = (UInt64)RequestKeys.NextInt64() | 0x8000000000000000UL;
                // Stored before the request is sent, so the answer cannot arrive ahead of its
                // entry.
                JobIDRequests[Key] = Callback;
            }
            Packet P = new Packet();
            P.SourceAlias = Configuration.MyAlias;
            P.DestinationAlias = Configuration.MyServer;
            P.JobID = Key;
            P.ActionType = ActionType.GiveMeJobID;
            ClientPeer.Out_Q.Enqueue(P);
        }

        public override void CancelJob(UInt64 JobID, string Alias, CancelCause CC)
        {
            // Cancels always go out on the server connection, the only one this client has.
            ClientPeer.Out_Q.Enqueue(CancelJobPacket.CancelPacket(JobID, Alias, CC));
        }
    }
}
