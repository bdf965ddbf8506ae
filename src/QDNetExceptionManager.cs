using System;

namespace QDNet
{
    /// <summary>
    /// Marked serializable because it is handed back as an RPC return object in place of the
    /// method's result.
    /// </summary>
    [Serializable]
    public class QDNetRPCError
    {
        public string ErrorDesc = "";

        public QDNetRPCError(string error)
        {
            ErrorDesc = error;
        }
    }

    public class QDNetExceptionManager : QDNetRPCClass
    {
        public QDNetExceptionManager()
        {
        }
        /// <summary>
        /// Sets an error object as the return object of the call
        /// </summary>
        /// <param name="Msg"></param>
        public void SetError(string Msg)
        {
            ReturnObject = new QDNetRPCError(Msg);
        }
    }
}
