namespace QDNet
{
    /// <summary>
    /// Interface for Inbound and Outbound Packet Interface
    /// </summary>
    internal interface IPacketInterface
    {
        /// <summary>
        /// getpacket method for peerbase
        /// </summary>
        /// <param name="PB">parent peerbase reference</param>
        /// <returns>packet</returns>
        Packet GetPacket(QDNetPeerBase PB);
        /// <summary>
        /// putpacket method for peerbase
        /// </summary>
        /// <param name="PB">parent peerbase reference</param>
        /// <param name="P">packet</param>
        void PutPacket(QDNetPeerBase PB, Packet P);
    }
}
