using System;

namespace QDNet
{
    /// <summary>
    /// Configures properties of the QDNet client and server.
    /// </summary>
    public class Configuration
    {
        public static string Version = "1.00"; // client version
        public static bool AutoUpdate = false; // disallow or allow clients to auto update according new dll versions
        // demand
        public static int HeaderLenght = 54;    // static value
        /// <summary>
        /// QDNetPeer accepts a data length up to this value plus one cipher block, and closes the
        /// connection on anything larger.
        /// </summary>
        public static int MaxPacketSize = 40000; // currently all packets must be smaller than this value (or the transmission will fail)
        // logging
        public static int LogLevel = 3;    // outputs log messages lower or equal to the set level to the LogOutputs
        // host
        public static int ServerPort = 4000;    // no need to explain this
        // client
        public static string MyAlias = "defaultClient";    // naming the client
        public static string MyServer = "Server";    // the servers name for all clients (choose your poison :-P)
        // general
        public static int MaxQEntries = 16;  // maximum number of packet in qdnet packet queue
        // authentication/security
        public static string PassPhrase = "PASSPHRASE_PLACEHOLDER";    // the passphrase to use
        public static int SecureMode = QDNet.SecureMode.Simple;    // uses SecureMode (0) - no security in terms of communication but authentication
        // logging service
        public static string LogFileName = "log.txt";    // holds general log information of server
        /// <summary>
        /// Period in milliseconds of the server's alive check. Each tick queues an AreYouAlive to
        /// every authenticated peer.
        /// </summary>
        public static int TimeoutCheckInterval = 1000;
        
        public static bool IamServer
        {
            get
            {
                // The server role is decided by name alone.
                return (MyAlias == MyServer);
            }
        }
    }
}
