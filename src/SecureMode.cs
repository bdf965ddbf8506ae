namespace QDNet
{
    /// <summary>
    /// This class defines secure modes for QDNet.
    /// </summary>
    class SecureMode
    {
        public static int Simple = 0;
        public static int SystemAuth = 1;
        /// <summary>
        /// Only this mode makes QDNetPeer encrypt and decrypt payloads after authentication.
        /// </summary>
        public static int SystemAuthEntrypted = 2;
        public static int UserAuthEncrpted = 3;
    }
}
