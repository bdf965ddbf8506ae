using System.Reflection;

namespace QDNet
{
    /// <summary>
    /// event for creating RPC Wrapper Class
    /// </summary>
    /// <param name="RPCClass">QDNetRPCClass</param>
    /// <param name="InvokeMethod">Reflection Info about Method</param>
    public delegate void D_OnCreateRPCClass(QDNetRPCClass RPCClass, MethodInfo InvokeMethod);
}
