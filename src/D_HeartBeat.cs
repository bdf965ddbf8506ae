namespace QDNet
{
    /// <summary>
    /// heart beat event
    /// </summary>
    /// <param name="Peer">peer status</param>
    public delegate void D_HeartBeat(QDNetPeer Peer);
}
