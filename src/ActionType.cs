/*
 * Numeric codes for a packet's ActionType field: authentication, alive checks, the job id request
 * and answer, cancel, text, the three RPC steps, file preparation and parts, and stream opening
 * and data. QDNetClient's packet dispatch branches on these values.
 */
using System;

namespace QDNet
{
    /// <summary>
    /// Defines the action of a packet.
    /// </summary>
    public class ActionType
    {
        public const UInt16 SendAuth = 1;
        public const UInt16 ReturnAuth = 2;
        public const UInt16 AreYouAlive = 3;
        public const UInt16 IamAlive = 4;
        public const UInt16 GiveMeJobID = 5;
        public const UInt16 HereYourJobID = 6;
        public const UInt16 CancelJob = 7;
        public const UInt16 TextMessage = 8;
        public const UInt16 RPCHeader = 9;
        public const UInt16 RPCInputObject = 10;
        public const UInt16 RPCOutputObject = 11;
        public const UInt16 PrepareSendFile = 12;
        public const UInt16 SendFilePart = 13;
        public const UInt16 StreamInit = 14;
        public const UInt16 StreamData = 15;
    }
}
