namespace QDNet
{
    /// <summary>
    /// collect garbage internal event
    /// </summary>
    internal delegate void D_CollectGarbage();
}
