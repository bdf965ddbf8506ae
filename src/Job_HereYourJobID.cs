/*
 * Answers one GiveMeJobID request. The new id is taken from Server.NextJobID when the job is
 * built. GetPacket sends it once, as 8 bytes in a HereYourJobID packet, then sets Garbage and
 * returns null from then on. PutPacket ignores whatever arrives.
 */
using System;

namespace QDNet
{
    /// <summary>
    /// Server job answering a client's job id request once.
    /// Its JobID is the client's request key.
    /// </summary>
    internal class Job_HereYourJobID : Job, IPacketInterface
    {
        private UInt64 NewJobID;

        public Job_HereYourJobID(QDNetServer Server, string pReceiverAlias, UInt64 RequestKey)
        {
            PeerBase = Server;
            ReceiverAlias = pReceiverAlias;
            JobID = RequestKey;
            NewJobID = Server.NextJobID();
        }

        public Packet GetPacket(QDNetPeerBase PB)
        {
            if (Garbage) return null;
            Packet P = new Packet();
            P.SourceAlias = Configuration.MyAlias;
            P.DestinationAlias = ReceiverAlias;
            P.JobID = JobID;
            P.ActionType = ActionType.HereYourJobID;
            P.DataBytes = BitConverter.GetBytes(NewJobID);
            P.TransmissionLength = (uint)P.DataBytes.Length;
            Garbage = true;
            return P;
        }

        public void PutPacket(QDNetPeerBase PB, Packet P)
        {
        }
    }
}
