namespace QDNet
{
    /// <summary>
    /// event for reporting closed connection
    /// </summary>
    /// <param name="Peer">close connection</param>
    public delegate void D_ConnectionClosed(QDNetPeer Peer);
}
