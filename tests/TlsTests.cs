using System.IO;
using System.Linq;
using Xunit;

namespace FtpConsoleClient.Tests
{
    /// <summary>FTPS: explicit and implicit TLS, the certificate prompt, client certificates, ccc.</summary>
    public class TlsTests : FtpTest
    {
        public TlsTests(FtpServer server) : base(server)
        {
        }

        /// <summary>Opens a secured connection, accepts the server's certificate for it, logs in and changes to Remote.</summary>
        Client OpenSecured(string port, string security, out string opened)
        {
            // "[a,y,n]?" is the server-certificate question. "y" accepts it for this connection
            // only.
            Client client = StartAtPrompt();
            client.Send("open 127.0.0.1 " + port + " " + security);
            opened = client.Expect("[a,y,n]?");
            client.Send("y");
            opened += client.Login();
            // Login starts at "/", so the data-channel checks need Remote's folder name.
            client.Run("cd " + Path.GetFileName(Remote));
            return client;
        }

        /// <summary>
        /// dir, get and put each open a data connection, so this proves the data channel works
        /// under the chosen security.
        /// </summary>
        void TransfersWork(Client client)
        {
            File.WriteAllText(Path.Combine(Remote, "remote.txt"), "remote");
            File.WriteAllText(Path.Combine(Local, "local.txt"), "local");
            Assert.Contains("remote.txt", client.Run("dir"));
            client.Run("get remote.txt");
            client.Run("put local.txt");
            Assert.Equal("remote", File.ReadAllText(Path.Combine(Local, "remote.txt")));
            Assert.Equal("local", File.ReadAllText(Path.Combine(Remote, "local.txt")));
        }

        [Fact]
        public void ExplicitTlsSecuresCommandsAndData()
        {
            Client client = OpenSecured("2121", "explicit", out string opened);
            Assert.Contains("234 AUTH TLS successful", opened);
            Assert.Contains("200 Protection set to Private", opened);
            // With no client certificate in the store, no selection prompt may appear.
            Assert.DoesNotContain("Select certificate", opened);
            TransfersWork(client);
        }

        [Fact]
        public void ImplicitTlsSecuresFromTheFirstByte()
        {
            // Implicit TLS starts on connect, so no AUTH reply is expected, only PROT.
            Client client = OpenSecured("9990", "im", out string opened);
            Assert.Contains("200 Protection set to Private", opened);
            TransfersWork(client);

            client.Run("close");
            // A security word other than explicit or implicit gives a plain connection with no
            // AUTH TLS.
            client.Send("open 127.0.0.1 2121 other");
            string plain = client.Login();
            Assert.Contains("230 User tester logged in", plain);
            Assert.DoesNotContain("234 AUTH TLS", plain);
        }

        [Fact]
        public void ServerCertificateIsAskedForOncePerConnection()
        {
            Client client = StartAtPrompt();
            client.Send("open 127.0.0.1 2121 ex");
            client.Expect("[a,y,n]?");
            client.Send("n");
            // Rejecting the certificate leaves the client unconnected.
            Assert.Contains("rejected", client.Expect("Ftp> "));
            Assert.Contains("Not connected.", client.Run("pwd"));

            client.Send("open 127.0.0.1 2121 ex");
            string issues = client.Expect("[a,y,n]?");
            Assert.Contains("Issue: Server's certificate was issued by an untrusted authority.", issues);
            Assert.Contains("Server hostname does not match the certificate.", issues);
            Assert.Contains("Subject: CN=localhost", issues);
            // "a" accepts the certificate beyond this connection. The untrusted-authority issue is
            // not raised again on the next open, but the hostname mismatch still is.
            client.Send("a");
            client.Login();
            // Data connections of an accepted session must not ask again.
            Assert.DoesNotContain("Issue:", client.Run("dir"));
            client.Run("close");

            client.Send("open 127.0.0.1 2121 ex");
            issues = client.Expect("[a,y,n]?");
            Assert.Contains("Server hostname does not match the certificate.", issues);
            Assert.DoesNotContain("untrusted authority", issues);
        }

        [Fact]
        public void ChosenClientCertificateIsSent()
        {
            // On Linux, .NET keeps the current user's personal certificate store in this folder,
            // so the copied pfx becomes selectable.
            string store = Directory.CreateDirectory(Path.Combine(Home, ".dotnet/corefx/cryptography/x509stores/my")).FullName;
            File.Copy(Path.Combine(Server.Root, "client.pfx"), Path.Combine(store, "client.pfx"));
            string log = Path.Combine(Server.Root, "tls.log");
            // The server log outlives each test, so the lines already there are counted first.
            // Exactly one more must appear.
            int sent = File.ReadLines(log).Count(line => line.Contains("Client: CN = FtpConsoleClient test client"));

            Client client = StartAtPrompt();
            client.Send("open 127.0.0.1 2121 ex");
            Assert.Contains("1. CN=FtpConsoleClient test client", client.Expect("Select certificate [0 - 1]: "));
            client.Send("1");
            client.Expect("[a,y,n]?");
            client.Send("y");
            client.Login();
            Assert.Equal(sent + 1, File.ReadLines(log).Count(line => line.Contains("Client: CN = FtpConsoleClient test client")));
        }

        [Fact]
        public void CccClearsTheControlChannel()
        {
            Client client = OpenSecured("2121", "ex", out _);
            Assert.Contains("200 Clearing control channel protection", client.Run("ccc"));
            Assert.Contains("257", client.Run("pwd"));
            TransfersWork(client);
            // A second ccc is refused once the control channel is already clear. After close it
            // needs a connection.
            Assert.Contains("The control connection is not secured.", client.Run("ccc"));

            client.Run("close");
            Assert.Contains("Not connected.", client.Run("ccc"));
        }
    }
}
