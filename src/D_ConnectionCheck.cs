namespace QDNet
{
    /// <summary>
    /// connection check internal event
    /// </summary>
    internal delegate void D_ConnectionCheck(QDNetPeer Peer);
}
