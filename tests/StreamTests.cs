/*
 * Tests Job_Stream in two ways: end to end through clients of a running server, and directly by
 * feeding it packets and reading the bytes back.
 */
using System.IO;
using Xunit;

namespace QDNet.Tests
{
    public class StreamTests
    {
        [Fact]
        public void StreamCarriesTextBothWays()
        {
            using Network N = new Network();
            N.Server();
            Node Alice = N.Client("alice");
            Node Bob = N.Client("bob");

            Alice.Send("stream bob hello bob");
            Assert.True(Bob.WaitFor("stream from alice: hello bob"), Bob.Output());
            Bob.Send("stream alice hello alice");
            Assert.True(Alice.WaitFor("stream from bob: hello alice"), Alice.Output());
            // A second message in the other direction must not create a second stream job on Bob.
            Assert.Equal(1, Bob.Count("Create Job_Stream"));
        }

        [Fact]
        public void IdleStreamLetsOtherJobsRun()
        {
            using Network N = new Network();
            N.Server();
            Node Alice = N.Client("alice");
            Node Bob = N.Client("bob");
            // A thousand packet lengths of zeros, large enough that the transfer is still going
            // when the stream opens.
            File.WriteAllBytes(Path.Combine(N.Dir, "out.bin"), new byte[1000 * Configuration.MaxPacketSize]);

            // the stream gets its job id, and stands idle, while the file is still on its way
            Alice.Send("file bob out.bin in.bin");
            Alice.Send("stream bob open");
            Assert.True(Bob.WaitFor("stream from alice: open"), Bob.Output());
            Assert.True(Bob.WaitFor("file received in.bin from alice"), Bob.Output());
        }

        [Fact]
        public void ReadKeepsTheRestForTheNextRead()
        {
            // No server is started here; the client only serves as the owner that is passed to the
            // stream and to its packets.
            QDNetClient PeerBase = new QDNetClient("127.0.0.1", 1);
            Job_Stream Stream = new Job_Stream(PeerBase, "alice", "bob");
            Stream.PutPacket(PeerBase, new Packet { ActionType = ActionType.StreamData, DataBytes = new byte[] { 1, 2, 3 } });
            Stream.PutPacket(PeerBase, new Packet { ActionType = ActionType.StreamData, DataBytes = new byte[] { 4, 5 } });

            // Reads cut across packets: first 1,2, then 3 from the first packet with 4 from the
            // second. Read(10) then returns only the one byte left, and an empty array once
            // nothing is buffered.
            Assert.Equal(new byte[] { 1, 2 }, Stream.Read(2));
            Assert.Equal(new byte[] { 3, 4 }, Stream.Read(2));
            Assert.Equal(new byte[] { 5 }, Stream.Read(10));
            Assert.Empty(Stream.Read(10));
        }
    }
}
