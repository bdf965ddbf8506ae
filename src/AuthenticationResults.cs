namespace QDNet
{
    /// <summary>
    /// Authentication results contains values defining return values from login
    /// events. Since the authentication was previously moved to the ServerSecurity Class, 
    /// the server won't make any usage of authentication results anymore, but the clients
    /// still use the return values to provide login information to the user.
    /// </summary>
    class AuthenticationResults
    {
        /// <summary>
        /// QDNetServer compares the AuthenticatePeer result with Success, and only Success lets a
        /// peer go on to the optional client update.
        /// </summary>
        public static int Success = 0;
        public static int AliasReserved = 1;
        public static int DublicateAuthentication = 2;
        public static int LogOnAsServer = 3;
        public static int InvalidAuthentication = 4;
        public static int InvalidHashValue = 5;
        public static int SecureModeNotSupported = 10;
    }
}
