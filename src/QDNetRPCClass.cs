namespace QDNet
{
    /// <summary>
    /// Base of every class callable by remote procedure call.
    /// The called method sets ReturnObject and calls Terminate.
    /// </summary>
    public class QDNetRPCClass
    {
        public object InputObject;
        public object ReturnObject;
        public QDNetPeerBase PeerBase;
        public QDNetServer Server;
        public event D_TerminatedRPC Terminated;

        /// <summary>
        /// Ends the call: the ReturnObject is sent back to the caller.
        /// </summary>
        public void Terminate()
        {
            if (Terminated != null) Terminated(this);
        }
    }
}
