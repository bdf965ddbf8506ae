/*
 * Defines the unit exchanged between peers and factories for small control packets. A packet is a
 * fixed header followed by TransmissionLength bytes of payload. The header holds two aliases
 * padded to 16 characters, the job id, action type, full length, transmission length and
 * transmission number. GetPacketBytes writes the header and payload together; TryParse reads back
 * only the header, and the receiver then reads the payload using the parsed length. The factory
 * classes fill in aliases from Configuration and set lengths so that control packets without a
 * payload carry TransmissionLength 0.
 */
using System;
using System.Text;

namespace QDNet
{
    /// <summary>
    /// Packet is an exchange unit between QDNet participants.
    /// A packet is always sent as a whole, even if it consists of several
    /// transmissions.
    /// </summary>
    public class Packet
    {
        public string SourceAlias = "";
        public string DestinationAlias = "";
        public UInt64 JobID = 0;
        public UInt16 ActionType = 0;
        public UInt32 FullLength = 0;
        public UInt32 TransmissionLength = 0;
        public UInt32 TransmissionNumber = 0;
        public byte[] DataBytes = null;

        /// <summary>
        /// Writes the header as it stands, trusting the current TransmissionLength; GetPacketBytes
        /// recomputes that field instead.
        /// </summary>
        public byte[] GetHeaderBytes()
        {
            // With each alias taking 16 bytes, the fields add up to 16 + 16 + 8 + 2 + 4 + 4 + 4 =
            // 54, the configured header length.
            byte[] PB = new byte[Configuration.HeaderLenght];
            ByteWriter BW = new ByteWriter(PB);
            BW.WriteString(SourceAlias.PadRight(16));
            BW.WriteString(DestinationAlias.PadRight(16));
            BW.WriteUInt64(JobID);
            BW.WriteUInt16(ActionType);
            BW.WriteUInt32(FullLength);
            BW.WriteUInt32(TransmissionLength);
            BW.WriteUInt32(TransmissionNumber);
            return PB;
        }

        /// <summary>
        /// Serializes the packet
        /// </summary>
        /// <returns>Packet as byte array</returns>
        public byte[] GetPacketBytes()
        {
            // A null payload becomes an empty one, so the packet goes out header-only with
            // TransmissionLength 0.
            if (DataBytes == null)
                DataBytes = new byte[0];
            byte[] PB = new byte[Configuration.HeaderLenght + DataBytes.Length];
            // Set before the header is written so the receiver reads exactly this many payload
            // bytes; after EncryptPacket this is the encrypted length.
            TransmissionLength = (UInt32)DataBytes.Length;
            ByteWriter BW = new ByteWriter(PB);
            BW.WriteString(SourceAlias.PadRight(16));
            BW.WriteString(DestinationAlias.PadRight(16));
            BW.WriteUInt64(JobID);
            BW.WriteUInt16(ActionType);
            BW.WriteUInt32(FullLength);
            BW.WriteUInt32(TransmissionLength);
            BW.WriteUInt32(TransmissionNumber);
            // The payload starts right after the header, at offset 54.
            Array.Copy(DataBytes, 0, PB, BW.Position, DataBytes.Length);
            return PB;
        }

        /// <summary>
        /// Reads the header exactly as TryParse does and returns true in every case.
        /// </summary>
        static public bool copy(byte[] Buffer, out Packet PH)
        {
            PH = new Packet();
            ByteReader BR = new ByteReader(Buffer);
            PH.SourceAlias = BR.ReadStringLen(16).Trim();
            PH.DestinationAlias = BR.ReadStringLen(16).Trim();
            PH.JobID = BR.ReadUInt64();
            PH.ActionType = BR.ReadUInt16();
            PH.FullLength = BR.ReadUInt32();
            PH.TransmissionLength = BR.ReadUInt32();
            PH.TransmissionNumber = BR.ReadUInt32();
            return true;
        }

        /// <summary>
        /// Parses a byte array representing a packet.
        /// </summary>
        /// <param name="Buffer">The byte array to be interpreted as a packet.</param>
        /// <param name="PH">A packet object containing the parsing result.</param>
        /// <returns>
        /// Returns true and the resulting packet object if parsing was successful.
        /// Otherwise returns false.
        /// </returns>
        static public bool TryParse(byte[] Buffer, out Packet PH)
        {
            // Reads the fields in the same order and widths in which they are written, and Trim
            // removes the alias padding. DataBytes is left null because the caller reads the
            // payload afterwards using TransmissionLength. No field is checked before true is
            // returned.
            PH = new Packet();
            ByteReader BR = new ByteReader(Buffer);
            PH.SourceAlias = BR.ReadStringLen(16).Trim();
            PH.DestinationAlias = BR.ReadStringLen(16).Trim();
            PH.JobID = BR.ReadUInt64();
            PH.ActionType = BR.ReadUInt16();
            PH.FullLength = BR.ReadUInt32();
            PH.TransmissionLength = BR.ReadUInt32();
            PH.TransmissionNumber = BR.ReadUInt32();
            return true;
        }
    }

    class CancelJobPacket
    {

        public static Packet CancelPacket(
            UInt64 JobID, string dstAlias, CancelCause CC)
        {
            Packet P = new Packet();
            P.ActionType = ActionType.CancelJob;
            P.SourceAlias = Configuration.MyAlias;
            P.DestinationAlias = dstAlias;
            P.FullLength = 0;
            P.JobID = JobID;
            P.TransmissionNumber = 0;
            // The cancel cause travels as a 4-byte Int32 in the machine's byte order; it is the
            // only payload among these factory packets.
            P.DataBytes = BitConverter.GetBytes((Int32)CC);
            P.TransmissionLength = (UInt32)P.DataBytes.Length;
            return P;
        }
    }

    class AlivePacket
    {
        public static Packet AliveQuestion(string DstAlias)
        {
            // Header-only packet: with TransmissionLength 0, the receiver delivers it straight
            // from the header read. JobID 0 matches no id the server hands out, since its counter
            // starts at 1.
            Packet P = new Packet();
            P.ActionType = ActionType.AreYouAlive;
            P.SourceAlias = Configuration.MyAlias;
            P.DestinationAlias = DstAlias;
            P.FullLength = 0;
            P.JobID = 0;
            P.TransmissionLength = 0;
            P.TransmissionNumber = 0;
            return P;
        }

        public static Packet AliveAnswer()
        {
            // Addressed to the configured server no matter who asked.
            Packet P = new Packet();
            P.ActionType = ActionType.IamAlive;
            P.SourceAlias = Configuration.MyAlias;
            P.DestinationAlias = Configuration.MyServer;
            P.FullLength = 0;
            P.JobID = 0;
            P.TransmissionLength = 0;
            P.TransmissionNumber = 0;
            return P;
        }
    }

    class AuthenticationPacket
    {
        public static Packet SendAuth()
        {
            // Header-only like the alive packets, and sent from this peer to the server.
            Packet P = new Packet();
            P.ActionType = ActionType.SendAuth;
            P.SourceAlias = Configuration.MyAlias;
            P.DestinationAlias = Configuration.MyServer;
            P.FullLength = 0;
            P.JobID = 0;
            P.TransmissionLength = 0;
            P.TransmissionNumber = 0;
            return P;
        }

        public static Packet ReturnAuth(string receiverAlias)
        {
            // The source is the server's alias rather than MyAlias, so the packet names the server
            // as sender wherever it is built.
            Packet P = new Packet();
            P.ActionType = ActionType.ReturnAuth;
            P.SourceAlias = Configuration.MyServer;
            P.DestinationAlias = receiverAlias;
            P.FullLength = 0;
            P.JobID = 0;
            P.TransmissionLength = 0;
            P.TransmissionNumber = 0;
            return P;
        }
    }
}
