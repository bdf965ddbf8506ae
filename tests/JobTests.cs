/*
 * End-to-end job tests: concurrent remote procedure calls to the server and to another client,
 * including one to an unknown class; a file checked byte for byte; and file transfers cancelled
 * because the destination alias is unknown, or because the target lies outside the working folder
 * or cannot be written.
 */
using System;
using System.IO;
using Xunit;

namespace QDNet.Tests
{
    public class JobTests
    {
        [Fact]
        public void RpcCallsReturnToTheirCallers()
        {
            using Network N = new Network();
            Node Server = N.Server();
            Node Alice = N.Client("alice");
            Node Bob = N.Client("bob");

            // three jobs at once, each with its own job id
            Alice.Send("rpc Server QDNetExample.TextService ToUpper hello server");
            Alice.Send("rpc bob QDNetExample.TextService ToUpper hello bob");
            // No such class exists, so the callback gets a QDNetRPCError.
            Alice.Send("rpc bob QDNetExample.Unknown ToUpper hello");

            Assert.True(Alice.WaitFor("rpc returned: HELLO SERVER"), Alice.Output());
            Assert.True(Alice.WaitFor("rpc returned: HELLO BOB"), Alice.Output());
            Assert.True(Alice.WaitFor("rpc error: "), Alice.Output());
            Assert.True(Server.WaitFor("activated TextService.ToUpper"), Server.Output());
            Assert.True(Bob.WaitFor("activated TextService.ToUpper"), Bob.Output());
        }

        [Fact]
        public void FileArrivesByteForByte()
        {
            using Network N = new Network();
            N.Server();
            Node Alice = N.Client("alice");
            Node Bob = N.Client("bob");
            // Three full packets plus 123 bytes make four parts; seed 1 gives the same data on
            // every run.
            byte[] Data = new byte[3 * Configuration.MaxPacketSize + 123];
            new Random(1).NextBytes(Data);
            File.WriteAllBytes(Path.Combine(N.Dir, "out.bin"), Data);

            Alice.Send("file bob out.bin in.bin");
            Assert.True(Bob.WaitFor("file received in.bin from alice"), Bob.Output());
            Assert.Equal(Data, File.ReadAllBytes(Path.Combine(N.Dir, "in.bin")));
            // Expects one progress line per part.
            Assert.Equal(4, Alice.Count("file progress"));
            Assert.True(Alice.WaitFor("file sent out.bin to bob"), Alice.Output());
        }

        [Fact]
        public void FileToUnknownAliasIsCancelled()
        {
            using Network N = new Network();
            N.Server();
            Node Alice = N.Client("alice");
            // large enough that the cancel arrives while the parts are still being sent
            File.WriteAllBytes(Path.Combine(N.Dir, "out.bin"), new byte[1000 * Configuration.MaxPacketSize]);

            // No client named carol is connected.
            Alice.Send("file carol out.bin in.bin");
            Assert.True(Alice.WaitFor("job cancelled: DestinationUnreachable"), Alice.Output());
            // The cancel must leave no in.bin behind.
            Assert.False(File.Exists(Path.Combine(N.Dir, "in.bin")));
        }

        [Fact]
        public void FileOutsideTheFolderOrUnwritableIsCancelledByTheReceiver()
        {
            using Network N = new Network();
            N.Server();
            Node Alice = N.Client("alice");
            Node Bob = N.Client("bob");
            File.WriteAllBytes(Path.Combine(N.Dir, "out.bin"), new byte[] { 1, 2, 3 });
            // A sibling of the working folder, named after it with .bin appended, reached as ../
            // from inside.
            string Outside = N.Dir + ".bin";

            Alice.Send("file bob out.bin ../" + Path.GetFileName(Outside));
            Alice.Send("file bob out.bin missing/in.bin");
            // Two lines from QDNetClient's cancel log, one for each refused file.
            Assert.True(Alice.WaitFor("QDNetClient.PacketArrival: job ", 30, 2), Alice.Output());
            // A text sent afterwards shows that Bob is still connected and handling packets.
            Alice.Send("text bob still there");
            Assert.True(Bob.WaitFor("TextMessage <still there>"), Bob.Output());
            Assert.False(File.Exists(Outside));
        }
    }
}
