namespace QDNet
{
    /// <summary>
    /// event handler to transfer inbound packet to parent class 
    /// </summary>
    /// <param name="Data">returned values</param>
    public delegate void D_RPCCallback(object sender, object Data);
}
