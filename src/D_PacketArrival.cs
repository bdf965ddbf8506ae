namespace QDNet
{
    /// <summary>
    /// event handler to transfer inbound packet to parent class 
    /// </summary>
    /// <param name="P">packet</param>
    /// <param name="PB">peerbase</param>
    public delegate void D_PacketArrival(Packet P,QDNetPeer PB);
}
