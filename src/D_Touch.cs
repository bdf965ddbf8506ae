namespace QDNet
{
    /// <summary>
    /// updates last access time of peer
    /// </summary>
    /// <param name="PB">peer</param>
    internal delegate void D_Touch(QDNetPeer PB);
}
