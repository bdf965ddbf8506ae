using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;


namespace QDNet
{
    /// <summary>
    /// event arrival
    /// </summary>
    public delegate void D_DataArrival();
    // ***********************************
    // External class for Streams
    // ***********************************
    public class Job_Stream : Job, IPacketInterface
    {
        #region Events
        /// <summary>
        /// Raised with no arguments once for each StreamData packet, after its bytes are queued in
        /// Q_In, so a handler can call Read right away. It runs inside PutPacket. A StreamInit
        /// packet never raises it.
        /// </summary>
        public event D_DataArrival OnDataArrival;

        #endregion

        #region Queues
        /// <summary>
        /// inbound queue
        /// </summary>
        public Queue Q_In = new Queue();
        /// <summary>
        /// outbound queue
        /// </summary>
        public Queue Q_Out = new Queue();
        #endregion

        /// <summary>
        /// defines whether init record was sent
        /// </summary>
        private bool InitSent = false;
        /// <summary>
        /// definies transmitting packetsize
        /// </summary>
        private int WritePacketSize = Configuration.MaxPacketSize;
        /// <summary>
        /// bytes already read from the first part in Q_In
        /// </summary>
        private int ReadPosition = 0;
        /// <summary>
        /// constructor defines:
        /// Owner
        /// </summary>
        /// <param name="PB">parent peerbase</param>
        /// <param name="pSenderAlias">sender</param>
        /// <param name="pReceiverAlias">receiver</param>
        public Job_Stream(QDNetPeerBase PB, string pSenderAlias, string pReceiverAlias)
        {
            // define peerbase
            PeerBase = PB;
            // test, if it is a sender
            Sender = Configuration.MyAlias == pSenderAlias;
            // define parameter
            SenderAlias = pSenderAlias;
            // define parameter
            ReceiverAlias = pReceiverAlias;
            // set job id, a receiver keeps the sender's
            if (Sender) RequireJobID();
        }
        /// <summary>
        /// write to stream
        /// </summary>
        /// <param name="Data">byte array</param>
        public void Write(byte[] Data)
        {

            // calculate packet quantity
            int PacketQuantity = Data.Length / Configuration.MaxPacketSize;
            // if packet is smaller than maxpacketsize
            if (Data.Length % Configuration.MaxPacketSize != 0) PacketQuantity++;
            // variable for offset from data
            int Offset = 0;
            // debug log
            PeerBase.Log(LogType.AllData, "Job_Stream.Write: Datalen is at " + Data.Length + " count is at " + PacketQuantity);
            // fill array loop
            for (int i = 0; i < PacketQuantity; i++)
            {
                // test , if part is transmitted completely, length of last part
                int LastLength = 0;
                // if part is not transmitted completely
                if (Offset + Configuration.MaxPacketSize <= Data.Length)
                {
                    // variabe defines packet size
                    LastLength = Configuration.MaxPacketSize;
                }
                else
                {
                    // variabe defines packet size as the rest length
                    LastLength = Data.Length - Offset;
                }
                // variable for actual Byes
                byte[] TmpActualBytes = new byte[LastLength];
                //  copy block
                Array.Copy(Data, Offset, TmpActualBytes, 0, LastLength);
                //  add offset
                Offset += LastLength;
                // create packet
                Packet TmpToSendPacket = new Packet();
                //  set sending alias 
                TmpToSendPacket.SourceAlias = Configuration.MyAlias;
                // if it is the sender
                if (Sender) TmpToSendPacket.DestinationAlias = ReceiverAlias;
                // otherwise send back to the sender
                else TmpToSendPacket.DestinationAlias = SenderAlias;
                // set actiontype of packet
                TmpToSendPacket.ActionType = ActionType.StreamData;
                // normal communication without file, FF TransmissionNumber carries full length
                TmpToSendPacket.FullLength = 0;
                // set transmission length
                TmpToSendPacket.TransmissionLength = (uint)LastLength;
                // counter of actual packet
                TmpToSendPacket.TransmissionNumber = 0;
                // copy ID from stream
                TmpToSendPacket.JobID = JobID;
                // copy byte array
                TmpToSendPacket.DataBytes = TmpActualBytes;
                // queue in
                Q_Out.Enqueue(TmpToSendPacket);
                // Parts are queued in order, each no larger than MaxPacketSize. For example,
                // writing 2500 bytes with MaxPacketSize 1000 queues packets of 1000, 1000 and 500
                // bytes. An empty array queues nothing. The JobID set here is overwritten again
                // when GetPacket dequeues the packet.
                PeerBase.Log(LogType.AllData, "Job_Stream.Write: QOUT bytes: " + TmpToSendPacket.DataBytes.Length + " S:" + TmpToSendPacket.SourceAlias + " D:" + TmpToSendPacket.DestinationAlias);
            }
        }
        /// <summary>
        /// read from stream
        /// </summary>
        /// <param name="Size">packet size</param>
        /// <returns>byte array</returns>
        public byte[] Read(int Size)
        {
            // Collects at most Size bytes. The result is shorter when Q_In runs out, and it is
            // empty when nothing is queued or Size is zero or less. Read never waits for more
            // data.
            MemoryStream Buffer = new MemoryStream();
            // take arrived bytes in order, the rest of a part stays for the next read
            while (Buffer.Length < Size && Q_In.Count > 0)
            {
                // Peek rather than Dequeue, because a read may take only part of the head entry.
                // ReadPosition marks how many of its bytes earlier reads already took.
                byte[] Part = (byte[])Q_In.Peek();
                // Takes the smaller of the bytes still wanted and the bytes left in the head part.
                // For example, with parts of 1000 and 500 bytes queued, Read(300) returns 300
                // bytes and leaves ReadPosition at 300. A following Read(1000) takes the remaining
                // 700 from the first part and 300 from the second, leaving ReadPosition at 300 in
                // what is now the head part.
                int Count = Math.Min(Size - (int)Buffer.Length, Part.Length - ReadPosition);
                Buffer.Write(Part, ReadPosition, Count);
                ReadPosition += Count;
                // A part leaves the queue only once it is fully consumed. A zero-length part is
                // dropped here at once, so the loop cannot stall on it.
                if (ReadPosition == Part.Length)
                {
                    Q_In.Dequeue();
                    // The reset must go with the dequeue, otherwise the next part would be read
                    // starting from the old offset.
                    ReadPosition = 0;
                }
            }
            return Buffer.ToArray();
        }
        /// <summary>
        /// getpacket method for peerbase
        /// </summary>
        /// <param name="PB">parent parebase</param>
        /// <returns>packet</returns>
        public Packet GetPacket(QDNetPeerBase PB)
        {
            // A sender's first call always yields a single StreamInit packet with no data, and
            // queued data follows only on later calls. After that, every call, and every call on a
            // receiver, takes at most one packet from Q_Out. The packet is stamped with the job's
            // current JobID when it leaves the queue.
            if (!Garbage)
            {
                // if it is the sender and a init record was not sent
                if (Sender && !InitSent)
                {
                    // create packet
                    Packet TmpPacket = new Packet();
                    // set source alias
                    TmpPacket.SourceAlias = SenderAlias;
                    // set destination alias
                    TmpPacket.DestinationAlias = ReceiverAlias;
                    // set actiontype
                    TmpPacket.ActionType = ActionType.StreamInit;
                    // define transmissionlength
                    TmpPacket.TransmissionLength = 0;
                    // fulllength defines receivers buffer
                    TmpPacket.FullLength = 0;
                    // set dataarray
                    TmpPacket.DataBytes = new byte[0];
                    // copy job id
                    TmpPacket.JobID = JobID;
                    // drop init flag
                    InitSent = true;
                    // return packet
                    return TmpPacket;
                }
                else
                {
                    // read packet from queue
                    Packet TmpPacket = Q_Out.Count > 0 ? (Packet)Q_Out.Dequeue() : null;
                    // if it is a packet
                    if (TmpPacket != null)
                    {
                        // set job id
                        TmpPacket.JobID = JobID;
                        // debug log
                        PeerBase.Log(LogType.AllData, "Job_Stream.GetPacket: PeerBase reads Packet");
                    }
                    // return packet
                    return TmpPacket;
                }
            }
            // A job marked garbage returns null, the same result as an empty outbound queue, so
            // its queued packets are never sent.
            return null;
        }
        /// <summary>
        /// putpacket method for peerbase
        /// </summary>
        /// <param name="PB">parent peerbase</param>
        /// <param name="P">packet</param>
        public void PutPacket(QDNetPeerBase PB, Packet P)
        {
            // if job path is not garbage
            if (!Garbage)
            {
                // received StreamInit as receiver
                if (P.ActionType == ActionType.StreamInit && !Sender)
                {
                    // debug log
                    PeerBase.Log(LogType.AllData, "Job_Stream.PutPacket:received init pkg");
                }
                // if command is a normal transmission
                if (P.ActionType == ActionType.StreamData)
                {
                    // queue in
                    Q_In.Enqueue(P.DataBytes);
                    // debug log
                    PeerBase.Log(LogType.AllData, "Job_Stream.PutPacket: Q_IN bytes: " + P.DataBytes.Length);
                    // test, if event is defined
                    if (OnDataArrival != null)
                        // fire data arrival event
                        OnDataArrival();
                    
                }
            }
        }
    }
}
