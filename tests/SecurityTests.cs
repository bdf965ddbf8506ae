/*
 * Tests pass-phrase authentication and encrypted transfer by running the example program in a
 * Network. GenKeys first has a child process write the key files, then a server and clients are
 * started, and each test asserts on lines in their output.
 */
using System;
using System.IO;
using Xunit;

namespace QDNet.Tests
{
    public class SecurityTests
    {
        static void GenKeys(Network N)
        {
            // The pass phrase "secret" must match the one accepted clients pass below, and eve
            // passes a different one.
            Node Keys = N.Start(N.Dir, "genkeys", "secret");
            Assert.True(Keys.WaitFor("keys written"), Keys.Output());
            // Waits up to 10 seconds for the key generator to end before its files are checked and
            // the server is started.
            Keys.Process.WaitForExit(10000);
        }

        [Fact]
        public void SystemAuthChecksThePassPhrase()
        {
            using Network N = new Network();
            GenKeys(N);
            foreach (string Name in new[] { "SysKey\\sys_key", "SysKey\\pwd_hash", "PublicKey\\public_key" })
                Assert.True(File.Exists(Path.Combine(N.Dir, Name)), Name);
            Node Server = N.Server("1");

            N.Client("alice", true, "1", "secret");
            Assert.True(Server.WaitFor("RSA alias alice registered"), Server.Output());

            Node Eve = N.Client("eve", false, "1", "wrong");
            Assert.True(Server.WaitFor("used wrong RSA auth"), Server.Output());
            Assert.True(Eve.WaitFor("connection closed"), Eve.Output());
            // A count of zero shows that the refused client never got a session, and was not just
            // closed after connecting.
            Assert.Equal(0, Eve.Count("connected as"));
        }

        [Fact]
        public void EncryptedSessionCarriesFullSizeParts()
        {
            using Network N = new Network();
            GenKeys(N);
            N.Server("2");
            Node Alice = N.Client("alice", true, "2", "secret");
            Node Bob = N.Client("bob", true, "2", "secret");
            // Three full MaxPacketSize lengths plus 5 bytes, so that full-size parts and a short
            // tail both cross the session; seed 2 gives the same data on every run.
            byte[] Data = new byte[3 * Configuration.MaxPacketSize + 5];
            new Random(2).NextBytes(Data);
            File.WriteAllBytes(Path.Combine(N.Dir, "out.bin"), Data);

            Alice.Send("file bob out.bin in.bin");
            Assert.True(Bob.WaitFor("file received in.bin from alice"), Bob.Output());
            Assert.Equal(Data, File.ReadAllBytes(Path.Combine(N.Dir, "in.bin")));
        }

        [Fact]
        public void UnsupportedModeRefusesTheClient()
        {
            using Network N = new Network();
            Node Server = N.Server("3");
            Node Carl = N.Client("carl", false);
            Assert.True(Server.WaitFor("secure mode not supported for carl"), Server.Output());
            Assert.True(Carl.WaitFor("connection closed"), Carl.Output());
        }
    }
}
