namespace QDNet
{
    /// <summary>
    /// Helper functions for packets.
    /// </summary>
    internal class PacketHelper
    {
        /// <summary>
        /// Creates a new packet with the header fields of the given one.
        /// </summary>
        /// <param name="P">packet to copy</param>
        /// <returns>new packet without data</returns>
        public static Packet Copy(Packet P)
        {
            Packet C = new Packet();
            C.SourceAlias = P.SourceAlias;
            C.DestinationAlias = P.DestinationAlias;
            C.JobID = P.JobID;
            C.ActionType = P.ActionType;
            C.FullLength = P.FullLength;
            C.TransmissionLength = P.TransmissionLength;
            C.TransmissionNumber = P.TransmissionNumber;
            return C;
        }
    }
}
