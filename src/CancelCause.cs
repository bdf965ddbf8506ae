using System;

namespace QDNet
{
    /// <summary>
    /// internal delegate for getting job id from peerbase
    /// </summary>
    /// <param name="JobID"></param>
    internal delegate void D_JobID(UInt64 JobID);
    /// <summary>
    /// cancell cause reasons for jobcancelling
    /// </summary>
    public enum CancelCause
    {
        /// <summary>
        /// remote client not reachable
        /// </summary>
        DestinationUnreachable = 0,
        /// <summary>
        /// client is not responding anymore
        /// </summary>
        TimeoutAtClient = 1,
        /// <summary>
        /// could not write file/resource
        /// </summary>
        CannotWrite = 2
    }
    /// <summary>
    /// Event Handler for Cancelling Jobs
    /// </summary>
    /// <param name="Job">Job</param>
    /// <param name="CC">Cause</param>
    public delegate void D_CancelJob( Job Job, CancelCause CC);
}
