namespace QDNet
{
    /// <summary>
    /// event for reporting a client connection
    /// </summary>
    /// <param name="Client">client</param>
    public delegate void D_ClientConnection(QDNetClient Client);
}
