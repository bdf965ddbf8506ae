using Xunit;

namespace QDNet.Tests
{
    public class ConnectionCheckTests
    {
        [Fact]
        public void ServerHearsAliveAnswers()
        {
            using Network N = new Network();
            Node Server = N.Server();
            N.Client("alice");
            Assert.True(Server.WaitFor("received alive response from alice", 15, 2), Server.Output());
        }

        [Fact]
        public void AliasOfAnEndedClientIsFreed()
        {
            using Network N = new Network();
            Node Server = N.Server();
            N.Client("alice").Kill();
            Assert.True(Server.WaitFor("KleenUpPeer"), Server.Output());

            N.Client("alice");
            Assert.True(Server.WaitFor("alias alice registered", 30, 2), Server.Output());
        }
    }
}
