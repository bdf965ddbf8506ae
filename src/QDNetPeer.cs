/*
 * Runs one TCP connection as a packet pipe in both directions. Outgoing packets wait in Out_Q. A
 * 50 ms timer starts a write when none is in flight, and each write's completion callback starts
 * the next until the queue is empty; SendLock and Sending keep one write outstanding at a time.
 * Incoming bytes are read as a 54-byte header and then, if the header announces a payload, as that
 * many data bytes, each phase resuming across partial reads. The finished packet is decrypted and
 * handed to PacketArrival, and a new header read begins. I/O exceptions and zero-byte reads raise
 * ConnectionClosed.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Collections;
using System.Security.Cryptography;
using System.Timers;

namespace QDNet
{
    /// <summary>
    /// Per-read state passed from BeginRead to its callback through AsyncState. It is needed
    /// because one read may return fewer bytes than requested, and the next read must continue
    /// where the last one stopped.
    /// </summary>
    internal class AsyncReadData
    {
        public NetworkStream NetworkStream;
        public Packet Packet;
        public byte[] HeaderBuffer;
        public byte[] DataBuffer;
        /// <summary>
        /// Where in Packet.DataBytes the next chunk goes; DataBuffer itself is refilled from index
        /// 0 on every data read.
        /// </summary>
        public Int32 DataPosition = 0;
        public Int32 HeaderPosition = 0;

        public AsyncReadData(NetworkStream NS, Packet P)
        {
            Packet = P;
            NetworkStream = NS;
        }
    }

    /// <summary>
    /// A peer represents an entity be it either a server or a client with internal capabilities
    /// to maintain an asynchronous packet-troughput.
    /// </summary>
    public class QDNetPeer
    {
        public TcpClient Connection = null;
        private QDNetPeerBase PeerBase = null;
        private NetworkStream DataStream = null;
        /// <summary>
        /// Starts sending when no write is in progress; while writes are running, their callbacks
        /// keep sending.
        /// </summary>
        private System.Timers.Timer OutQTimer = null;
        /// <summary>
        /// PacketArrival and HeartBeat are invoked without a null check, so handlers must be
        /// attached before Initialize.
        /// </summary>
        public event D_PacketArrival PacketArrival;
        public event D_HeartBeat HeartBeat;
        public event D_ConnectionClosed ConnectionClosed;
        public string Alias = "";
        public DateTime OnlineSince = new DateTime();
        /// <summary>
        /// Synchronized because other threads enqueue into it, such as the server's check timer and
        /// packet arrivals from other peers, while this peer's timer and callbacks dequeue from it.
        /// </summary>
        public Queue Out_Q = Queue.Synchronized(new Queue());
        public bool Authenticated = false;
        public DateTime LastGoodWrite = DateTime.Now;
        public int CountPacketWriteErrors = 0;
        public int CountAliveTries = 0;
        public string Temp_PublicKey = "";
        /// <summary>
        /// Provides the AES transforms and the block size used in the size check; the server passes
        /// ServerSecurity.Crypto to every peer it accepts.
        /// </summary>
        public CryptoManager Crypto;

        /// <summary>
        /// Only wires up the stream and timer; no reading or sending starts until Initialize, which
        /// leaves time to attach handlers.
        /// </summary>
        public QDNetPeer(TcpClient C, QDNetPeerBase PB, CryptoManager CM)
        {
            Crypto = CM;
            PeerBase = PB;
            Connection = C;
            DataStream = Connection.GetStream();
            OutQTimer = new System.Timers.Timer(50);
            OutQTimer.Elapsed += new ElapsedEventHandler(OutQTimer_Elapsed);
            ConnectionClosed += delegate { OutQTimer.Dispose(); }; // a closed peer sends no more
        }

        /// <summary>
        /// Decrypts only in SystemAuthEntrypted mode, after authentication, and only for packets
        /// that have a payload and are not part of the authentication exchange, which stays
        /// readable. TransmissionLength is reset to the decrypted length, which for padded AES is
        /// shorter than the length that came over the wire.
        /// </summary>
        private void DecryptPacket(Packet P)
        {
            if ((Configuration.SecureMode == SecureMode.SystemAuthEntrypted && Authenticated
                && (P.ActionType != ActionType.SendAuth)) && P.ActionType != ActionType.ReturnAuth)
            {
                if (P.DataBytes != null && P.TransmissionLength != 0)
                {
                    // currently all methods support only AES encryption, so we just switch here for AES
                    // more encrption methods can be implemented in the future...
                    // (applies to EncryptPacket too)
                    P.DataBytes = Crypto.DecryptBufferAES(P.DataBytes);
                    P.TransmissionLength = (UInt32)P.DataBytes.Length;
                }
            }
        }

        /// <summary>
        /// Mirrors DecryptPacket under the same conditions, so both ends must agree on mode and
        /// authentication state. It runs before GetPacketBytes so the header announces the
        /// encrypted length.
        /// </summary>
        private void EncryptPacket(Packet P)
        {
            if ((Configuration.SecureMode == SecureMode.SystemAuthEntrypted && Authenticated
                && (P.ActionType != ActionType.SendAuth)) && P.ActionType != ActionType.ReturnAuth)
            {
                if (P.DataBytes != null && P.TransmissionLength != 0)
                {
                    P.DataBytes = Crypto.EncryptBufferAES(P.DataBytes);
                    P.TransmissionLength = (UInt32)P.DataBytes.Length;
                }
            }
        }

        /// <summary>
        /// Starts a write only when none is in flight; otherwise the tick does nothing, and the
        /// running write chain picks up queued packets.
        /// </summary>
        private void OutQTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            lock (SendLock) // the timer's ticks and the write callbacks take turns: one write at a time
            if (Sending == false)
            {
                // Removes finished jobs first so the heartbeat handler does not poll them for
                // packets.
                CollectGarbage();

                // Backpressure: with MaxQEntries at 16, HeartBeat fires at 16 queued packets but
                // not at 17, so job packets stop being pulled into a queue that is already long.
                if (Out_Q.Count <= Configuration.MaxQEntries)
                    HeartBeat(this);

                if (Out_Q.Count > 0)
                {
                    PeerBase.Log(0, "QDNetPeer.Elapsed: queue out 1 Packet of " + Out_Q.Count.ToString());
                    // Set before BeginWrite so a later tick cannot start a second, overlapping
                    // write.
                    Sending = true;
                    Packet P = (Packet)Out_Q.Dequeue();
                    EncryptPacket(P);
                    byte[] PB = P.GetPacketBytes();
                    try
                    {
                        DataStream.BeginWrite(
                            PB,
                            0,
                            PB.Length,
                            new AsyncCallback(PacketSentCallBack),
                            DataStream);
                    }
                    catch (Exception E) when (IsConnectionClosed(E))
                    {
                        ConnectionClosed(this);
                        // this peer takes a dirt nap now
                        // everything depending on it will follow suite...
                        // the dead people and the dead processes get a time out, geez.
                    }
                }
            }
        }


        /// <summary>
        /// True from the start of a write until a completion callback finds Out_Q empty; it keeps
        /// writes from interleaving on the stream.
        /// </summary>
        private bool Sending = false;
        private object SendLock = new object();

        /// <summary>
        /// an exception of a read or write that means the connection is closed, by either side
        /// </summary>
        private static bool IsConnectionClosed(Exception E)
        {
            // Only these two exception types count as a closed connection; any other exception
            // from a read or write passes these filters uncaught.
            return E is System.IO.IOException || E is ObjectDisposedException;
        }

        /// <summary>
        /// Ends the finished write and then, while holding SendLock, sends the next queued packet,
        /// so a busy queue drains back to back without waiting for timer ticks.
        /// </summary>
        private void PacketSentCallBack(IAsyncResult result)
        {
            bool Fail = false;
            try
            {
                (result.AsyncState as Stream).EndWrite(result);
            }
            catch (Exception E) when (IsConnectionClosed(E))
            {
                ConnectionClosed(this);
                Fail = true; // fail safe for terminated aggregators
            }

            lock (SendLock)
            if (Fail == false)
            {
                CollectGarbage();

                if (Out_Q.Count <= Configuration.MaxQEntries)
                    HeartBeat(this);


                if (Out_Q.Count > 0) // is other traffic at the turnpike? - ready to launch
                {
                    PeerBase.Log(0, "QDNetPeer.Write: queue out 1 packet of " + Out_Q.Count);
                    Packet P = (Packet)Out_Q.Dequeue();
                    EncryptPacket(P);
                    byte[] PB = P.GetPacketBytes();
                    try
                    {
                        DataStream.BeginWrite(
                           PB,
                           0,
                           PB.Length,
                           new AsyncCallback(PacketSentCallBack),
                           DataStream); // another go, oh mercy (another round)
                    }

                    catch (Exception E) when (IsConnectionClosed(E))
                    {
                        ConnectionClosed(this);
                        // this peer takes a dirt nap now
                        // everything depending on it will follow suite...
                        // the dead people and the dead processes get a time out, geez.
                    }
                }
                else // still at the roadblock
                {
                    // Clearing the flag hands sending back to the timer for packets queued later.
                    Sending = false;
                }
            }
        }

        /// <summary>
        /// Works in two passes: keys of jobs marked Garbage are gathered first and removed
        /// afterwards, because removing entries while enumerating the Hashtable would break the
        /// enumeration. It locks ActiveJobs, the same object the server locks while polling jobs.
        /// </summary>
        private void CollectGarbage() // is run within synch
        {
            ArrayList Kill = new ArrayList();
            lock (PeerBase.ActiveJobs)
            {
                foreach (DictionaryEntry DE in PeerBase.ActiveJobs)
                {
                    Job J = (Job)DE.Value;
                    if (J.Garbage == true)
                        Kill.Add(DE.Key);
                }
                foreach (UInt64 Key in Kill)
                {
                    PeerBase.Log(1, "Peer.CollectGarbage: Job " + Key);
                    PeerBase.ActiveJobs.Remove(Key);
                }
            }
        }

        /// <summary>
        /// Starts the out queue timer and the asynchronous reading of packets from the stream.
        /// </summary>
        public void Initialize()
        {
            // The timer starts before the first read, so queued packets can go out before anything
            // has been received.
            OutQTimer.Start();

            if (DataStream.CanRead)
            {
                AsyncCallback Callback = new AsyncCallback(HeaderReceivedCallBack);
                AsyncReadData D = new AsyncReadData(DataStream, new Packet());
                D.HeaderBuffer = new byte[Configuration.HeaderLenght];
                try
                {
                    DataStream.BeginRead(D.HeaderBuffer, 0, Configuration.HeaderLenght, Callback, D);
                }
                catch
                {
                    ConnectionClosed(this);
                }
            }
        }

        /// <summary>
        /// Gathers the 54 header bytes, then branches on the announced payload length. Zero
        /// delivers the packet at once, a length over the limit closes the connection, and any
        /// other length starts a data read.
        /// </summary>
        private void HeaderReceivedCallBack(IAsyncResult result)
        {
            Int32 ReadHeaderLength = 0;
            bool Fail = false;
            try
            {
                ReadHeaderLength = (result.AsyncState as AsyncReadData).NetworkStream.EndRead(result);
            }
            catch (Exception E) when (IsConnectionClosed(E))
            {
                ConnectionClosed(this);
                Fail = true; // fail safe for terminated aggregators
            }
            // Without this check, a closed stream would keep returning 0, and the
            // incomplete-header branch would reissue the same read endlessly.
            if (Fail == false && ReadHeaderLength == 0) { ConnectionClosed(this); Fail = true; } // closed by the other side

            if (Fail == false)
            {
                AsyncReadData RD = result.AsyncState as AsyncReadData;
                RD.HeaderPosition += ReadHeaderLength;
                // Example: if the first read returns 20 bytes, the next read asks for the
                // remaining 34 at offset 20.
                if (RD.HeaderPosition == Configuration.HeaderLenght)
                {
                    if (Packet.TryParse(RD.HeaderBuffer, out RD.Packet) == true)
                    {
                        if (RD.Packet.TransmissionLength == 0) // No Data in packet - special package
                        {
                            // An empty array rather than null, so handlers can read DataBytes;
                            // DecryptPacket leaves it unchanged because the length is 0.
                            RD.Packet.DataBytes = new byte[0];
                            DecryptPacket(RD.Packet);
                            PacketArrival(RD.Packet, this);
                            // nothing to read use standard options
                            AsyncReadData RD2 = new AsyncReadData(DataStream, new Packet());
                            RD2.HeaderBuffer = new byte[Configuration.HeaderLenght];
                            try
                            {
                                DataStream.BeginRead(RD2.HeaderBuffer, 0, Configuration.HeaderLenght, new AsyncCallback(HeaderReceivedCallBack), RD2);
                            }
                            catch
                            {
                                ConnectionClosed(this);
                            }
                        }
                        else if (RD.Packet.TransmissionLength > Configuration.MaxPacketSize + Crypto.Rijndael.BlockSize / 8)
                        {
                            // announced data length exceeds the packet size limit and its AES padding
                            PeerBase.Log(3, "QDNetPeer.HeaderReceived: packet length " + RD.Packet.TransmissionLength + " exceeds maximum packet size");
                            // No data read is started, so nothing more is read from this
                            // connection. With a 128-bit block the limit is 40000 + 16 = 40016
                            // bytes.
                            ConnectionClosed(this);
                        }
                        else
                        {
                            // Here we have a packet with data
                            AsyncReadData RD2 = new AsyncReadData(DataStream, PacketHelper.Copy(RD.Packet));
                            // DataBytes collects the whole payload, while DataBuffer receives each
                            // chunk before it is copied into place.
                            RD2.Packet.DataBytes = new byte[RD.Packet.TransmissionLength];
                            RD2.DataBuffer = new byte[RD.Packet.TransmissionLength];
                            try
                            {
                                DataStream.BeginRead(RD2.DataBuffer, 0, (int)RD.Packet.TransmissionLength, new AsyncCallback(DataReceivedCallBack), RD2);
                            }
                            catch
                            {
                                ConnectionClosed(this);
                            }
                        }
                    }
                }
                else // incomplete header reading
                {
                    try
                    {
                        DataStream.BeginRead(RD.HeaderBuffer, RD.HeaderPosition, Configuration.HeaderLenght - RD.HeaderPosition, new AsyncCallback(HeaderReceivedCallBack), RD);
                    }
                    catch (Exception E) when (IsConnectionClosed(E))
                    {
                        ConnectionClosed(this);
                    }
                }
            }
        }

        private void DataReceivedCallBack(IAsyncResult result)
        {
            Int32 ReadDataLength = 0;
            bool Fail = false;

            try
            {
                ReadDataLength = (result.AsyncState as AsyncReadData).NetworkStream.EndRead(result);
            }
            catch (Exception E) when (IsConnectionClosed(E))
            {
                ConnectionClosed(this);
                Fail = true; // fail safe for terminated aggregators
            }
            if (Fail == false && ReadDataLength == 0) { ConnectionClosed(this); Fail = true; } // closed by the other side

            if (Fail == false)
            {
                AsyncReadData RD = result.AsyncState as AsyncReadData;
                // Example: for a 100-byte payload, a first read of 60 bytes is copied to
                // DataBytes[0..60). The next read asks for 40 bytes, which land at DataBuffer[0]
                // and are copied to DataBytes[60..100).
                Array.Copy(RD.DataBuffer, 0, RD.Packet.DataBytes, RD.DataPosition, ReadDataLength);
                RD.DataPosition += ReadDataLength;
                if (RD.DataPosition == RD.Packet.TransmissionLength)
                {
                    // Decryption and delivery wait until all TransmissionLength bytes have
                    // arrived.
                    DecryptPacket(RD.Packet);
                    // Here we have a packet with data
                    // deliver it to job here.....
                    PacketArrival(RD.Packet, this);
                    // nothing to read use standard options
                    AsyncReadData RD2 = new AsyncReadData(DataStream, new Packet());
                    // A fresh state object for the next header, so later reads leave the delivered
                    // packet alone.
                    RD2.HeaderBuffer = new byte[Configuration.HeaderLenght];
                    try
                    {
                        DataStream.BeginRead(RD2.HeaderBuffer, 0, Configuration.HeaderLenght, new AsyncCallback(HeaderReceivedCallBack), RD2);
                    }
                    catch
                    {
                        ConnectionClosed(this);
                    }
                }
                else // incomplete DataBuffer reading
                {
                    try
                    {
                        // Asks only for the bytes still missing, so a read does not run into the
                        // next packet's header.
                        DataStream.BeginRead(RD.DataBuffer, 0, (int)RD.Packet.TransmissionLength - RD.DataPosition, new AsyncCallback(DataReceivedCallBack), RD);
                    }
                    catch
                    {
                        ConnectionClosed(this);
                    }
                }
            }
        }
    }
}
