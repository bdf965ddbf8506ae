/*
 * Checks authentication and text delivery to the server, refusal of a duplicate alias and of the
 * server's own alias, and that a packet header keeps every field through GetPacketBytes and
 * TryParse.
 */
using Xunit;

namespace QDNet.Tests
{
    public class CoreTests
    {
        [Fact]
        public void ClientIsAuthenticatedAndTextReachesServer()
        {
            using Network N = new Network();
            Node Server = N.Server();
            Node Alice = N.Client("alice");
            Assert.True(Server.WaitFor("alias alice registered"), Server.Output());

            // Server is the alias the server runs under; the text reaches it as a logged
            // TextMessage.
            Alice.Send("text Server hello server");
            Assert.True(Server.WaitFor("TextMessage <hello server>"), Server.Output());
        }

        [Fact]
        public void AliasInUseAndServerAliasAreRefused()
        {
            using Network N = new Network();
            Node Server = N.Server();
            N.Client("alice");

            // Not waited for as connected, since the server must refuse it; it must close without
            // ever printing connected as.
            Node Second = N.Client("alice", false);
            Assert.True(Server.WaitFor("alias alice reserved"), Server.Output());
            Assert.True(Second.WaitFor("connection closed"), Second.Output());
            Assert.Equal(0, Second.Count("connected as"));

            Node AsServer = N.Client("Server", false);
            Assert.True(Server.WaitFor("logon as server"), Server.Output());
            Assert.True(AsServer.WaitFor("connection closed"), AsServer.Output());
        }

        [Fact]
        public void PacketHeaderSurvivesSerialization()
        {
            // A sixteen-character alias and a JobID with the top bit set, like a client's request
            // key.
            Packet P = new Packet { SourceAlias = "alice", DestinationAlias = "sixteen_chars_ab", JobID = 0x8000000000000123UL,
                ActionType = ActionType.SendFilePart, FullLength = 123456, TransmissionNumber = 7, DataBytes = new byte[] { 1, 2, 3 } };
            byte[] Bytes = P.GetPacketBytes();
            // The fixed header plus the three data bytes.
            Assert.Equal(Configuration.HeaderLenght + 3, Bytes.Length);

            Assert.True(Packet.TryParse(Bytes, out Packet R));
            Assert.Equal("alice", R.SourceAlias);
            Assert.Equal("sixteen_chars_ab", R.DestinationAlias);
            Assert.Equal(P.JobID, R.JobID);
            Assert.Equal(ActionType.SendFilePart, R.ActionType);
            Assert.Equal(123456u, R.FullLength);
            // Never set on P, yet expected to be 3, the data length.
            Assert.Equal(3u, R.TransmissionLength);
            Assert.Equal(7u, R.TransmissionNumber);
        }
    }
}
