using System.IO;
using Xunit;

namespace FtpConsoleClient.Tests
{
    /// <summary>The session commands: start, open, user, close, quit, help, pwd/cd, dir/ls, ascii/binary, active/passive, cls.</summary>
    public class SessionTests : FtpTest
    {
        public SessionTests(FtpServer server) : base(server)
        {
        }

        [Fact]
        public void StartsWithoutArgumentsAndAnswersAtThePrompt()
        {
            Client client = Start();
            Assert.Contains("UltimateFtp Console Client Demo", client.Expect("Ftp> "));
            // An empty line just prints the prompt again. Carriage returns are stripped so the
            // check does not depend on line endings.
            Assert.Equal("\nFtp> ", client.Run("").Replace("\r", ""));
            // help and ? print the same command table, and the column spacing is part of the
            // check.
            Assert.Contains("dir       quit         getdir", client.Run("help"));
            Assert.Contains("close     pwd          putdir", client.Run("?"));
            Assert.Contains("'xyz' is not recognized as a supported command.", client.Run("xyz"));
            Assert.Equal(0, client.Quit());
        }

        [Fact]
        public void StartsWithArgumentsConnectedAndLoggedIn()
        {
            // Host and port on the command line connect at start. Login then only answers the
            // prompts.
            Client client = Start("127.0.0.1 2121");
            Assert.Contains("230 User tester logged in", client.Login());
            Assert.Contains("257 \"/\" is the current directory", client.Run("pwd"));

            // With nothing listening on that port, the failure is reported and the prompt still
            // appears.
            client = Start("127.0.0.1 2999");
            Assert.Contains("Failed to connect", client.Expect("Ftp> "));
        }

        [Fact]
        public void OpenAsksForTheHostAndLogsIn()
        {
            Client client = StartAtPrompt();
            client.Send("open");
            client.Expect("Connect to: ");
            client.Send("");
            // An empty host is refused and the question is asked again.
            Assert.Contains("Host name cannot be empty", client.Expect("Connect to: "));
            client.Send("127.0.0.1 2121");
            Assert.Contains("220 ProFTPD Server", client.Expect("User: "));
            client.Send("tester");
            client.Expect("Password: ");
            client.Send("secret");
            string login = client.Expect("Ftp> ");
            // The password is echoed as asterisks and logged as "PASS ***". The real password must
            // appear nowhere in the output.
            Assert.Contains("******", login);
            Assert.Contains("PASS ***", login);
            Assert.Contains("230 User tester logged in", login);
            Assert.DoesNotContain("secret", login);
            Assert.Contains("Already connected. Disconnect first.", client.Run("open 127.0.0.1 2121"));
        }

        [Fact]
        public void OpenRefusesBadArguments()
        {
            Client client = StartAtPrompt();
            Assert.Contains("Invalid port number.", client.Run("open 127.0.0.1 0"));
            Assert.Contains("Invalid port number.", client.Run("open 127.0.0.1 abc"));
            // Four arguments are one more than the usage allows.
            Assert.Contains("Usage: hostname [port] [security]", client.Run("open 127.0.0.1 2121 ex more"));
        }

        [Fact]
        public void WrongPasswordShowsTheServersRefusalAndUserTriesAgain()
        {
            Client client = Start("127.0.0.1 2121");
            // A refused login keeps the connection open, so "user" can try again without
            // reconnecting.
            Assert.Contains("530 Login incorrect.", client.Login("tester", "wrong"));
            client.Send("user tester");
            client.Expect("Password: ");
            client.Send("secret");
            Assert.Contains("230 User tester logged in", client.Expect("Ftp> "));
        }

        [Fact]
        public void CloseDisconnects()
        {
            Client client = Connect();
            string close = client.Run("close");
            Assert.Contains("Disconnecting...", close);
            Assert.Contains("221 Goodbye.", close);
            Assert.Contains("Not connected.", client.Run("pwd"));
            // "disconnect" is accepted as a command and, like close, needs a connection.
            Assert.Contains("Not connected.", client.Run("disconnect"));
        }

        [Fact]
        public void ByeDisconnectsAndEnds()
        {
            Client client = Connect();
            client.Send("bye");
            Assert.Contains("221 Goodbye.", client.Expect("Thanks for using UltimateFtp .NET"));
            Assert.Equal(0, client.ExitCode());
        }

        [Fact]
        public void CdChangesTheDirectoryAndShowsIt()
        {
            Directory.CreateDirectory(Path.Combine(Remote, "my dir", "sub"));
            // The server shows Remote as "/" plus its folder name, so the login root is Remote's
            // parent.
            string remote = "/" + Path.GetFileName(Remote);
            Client client = Connect();
            Assert.Contains("257 \"" + remote + "/my dir\"", client.Run("cd \"my dir\""));
            Assert.Contains("257 \"" + remote + "/my dir/sub\"", client.Run("cd sub"));
            // cd without an argument leaves the directory unchanged and reports it.
            Assert.Contains("257 \"" + remote + "/my dir/sub\"", client.Run("cd"));
            // "cd..", "cd\" and "cd/" work without a space after cd.
            Assert.Contains("257 \"" + remote + "/my dir\"", client.Run("cd.."));
            Assert.Contains("257 \"/\"", client.Run("cd\\"));
            client.Run("cd " + remote + "/my dir");
            Assert.Contains("257 \"/\"", client.Run("cd/"));
            // A failed cd keeps the previous directory, which is "/" here.
            Assert.Contains("550 missing: No such file or directory", client.Run("cd missing"));
            Assert.Contains("257 \"/\"", client.Run("pwd"));
        }

        [Fact]
        public void DirListsTheEntriesAndLsTheirNames()
        {
            File.WriteAllText(Path.Combine(Remote, "a.txt"), "12345");
            // Whole minutes only, an hour back, so the listing's minute-resolution time matches
            // the expected text exactly.
            var time = new System.DateTime(System.DateTime.UtcNow.Ticks / System.TimeSpan.TicksPerMinute * System.TimeSpan.TicksPerMinute).AddHours(-1);
            File.SetLastWriteTimeUtc(Path.Combine(Remote, "a.txt"), time);
            Directory.CreateDirectory(Path.Combine(Remote, "sub"));
            File.WriteAllText(Path.Combine(Remote, "sub", "b.txt"), "1");
            File.CreateSymbolicLink(Path.Combine(Remote, "link"), "a.txt");
            Client client = Connect();

            string dir = client.Run("dir");
            // This is a regex: " +" allows any run of spaces before the size, and the dots match
            // any character.
            Assert.Matches("-rw-r--r-- 644 " + time.ToString("yyyy-MM-dd HH:mm") + " +5 B a.txt", dir);
            Assert.Matches(@"drwxr-xr-x 755 .* sub", dir);
            Assert.Matches(@"lrwxrwxrwx 777 .* link -> .*a\.txt", dir);
            // a.txt, sub and link count. b.txt, inside sub, does not.
            Assert.Contains("3 ftp file(s) found", dir);
            Assert.Contains("b.txt", client.Run("dir sub"));
            // Listing another directory does not change the current one.
            Assert.Contains("/" + Path.GetFileName(Remote) + "\"", client.Run("pwd"));
            Assert.Contains("-rw-r--r-- 644", client.Run("ls -l"));
            string ls = client.Run("ls");
            // ls prints only the names, each on its own line.
            Assert.Contains("\na.txt", ls.Replace("\r", ""));
            Assert.DoesNotContain("-rw-r--r--", ls);
        }

        [Fact]
        public void AsciiAndBinarySetTheTransferType()
        {
            File.WriteAllText(Path.Combine(Remote, "a.txt"), "a\nb\n");
            Client client = Connect();
            Assert.Contains("Transfer type is switched to ASCII.", client.Run("ascii"));
            Assert.Contains("TYPE A", client.Run("get a.txt"));
            // ASCII turns LF into CRLF on download. Binary, below, keeps the bytes as they are.
            Assert.Equal("a\r\nb\r\n", File.ReadAllText(Path.Combine(Local, "a.txt")));
            Assert.Contains("Transfer type is switched to BINARY.", client.Run("binary"));
            Assert.Contains("TYPE I", client.Run("get a.txt"));
            Assert.Equal("a\nb\n", File.ReadAllText(Path.Combine(Local, "a.txt")));
            client.Run("close");
            Assert.Contains("Not connected.", client.Run("ascii"));
        }

        [Fact]
        public void ActiveAndPassiveListings()
        {
            Client client = StartAtPrompt();
            // The mode can be chosen before connecting and applies to the next connection.
            Assert.Contains("Passive mode is off.", client.Run("active"));
            client.Send("open 127.0.0.1 2121");
            client.Login();
            // Active mode sends EPRT with the local address. Passive mode gets the 229 reply of
            // EPSV.
            Assert.Contains("EPRT |1|127.0.0.1|", client.Run("dir"));
            Assert.Contains("Passive mode is on.", client.Run("passive"));
            Assert.Contains("229 Entering Extended Passive Mode", client.Run("dir"));
        }

        [Fact]
        public void ClsClearsTheScreen()
        {
            Client client = StartAtPrompt();
            client.Run("cls");
            // The erase-display escape sequence is looked for in the raw output.
            Assert.Contains("\x1b[2J", client.RawOutput);
        }
    }
}
