namespace QDNet
{
    /// <summary>
    ///  reference
    /// </summary>
    /// <param name="sender">returned obj</param>
    public delegate void D_TerminatedRPC(object sender);
}
