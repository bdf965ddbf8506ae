/*
 * End-to-end checks of connection handling with real server and client processes: the server hears
 * repeated alive answers, a killed client's alias can be taken again, and killing the server
 * mid-transfer leaves both clients running.
 */
using System.IO;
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
            // Needs two alive answers within 15 seconds.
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
            // Times 2 because the first alice's registration is counted as well.
            Assert.True(Server.WaitFor("alias alice registered", 30, 2), Server.Output());
        }

        [Fact]
        public void ServerEndingMidTransferLeavesTheClientRunning()
        {
            using Network N = new Network();
            Node Server = N.Server();
            Node Alice = N.Client("alice");
            Node Bob = N.Client("bob");
            // A thousand packets of zeros, so the transfer is still running when the server is
            // killed.
            File.WriteAllBytes(Path.Combine(N.Dir, "out.bin"), new byte[1000 * Configuration.MaxPacketSize]);

            Alice.Send("file bob out.bin in.bin");
            Assert.True(Bob.WaitFor("getting filepart"), Bob.Output());
            Server.Kill();
            Assert.True(Alice.WaitFor("connection closed"), Alice.Output());
            // Gives a crash after the closed connection time to show.
            System.Threading.Thread.Sleep(1000);
            Assert.False(Alice.Process.HasExited, Alice.Output());
            Assert.False(Bob.Process.HasExited, Bob.Output());
        }
    }
}
