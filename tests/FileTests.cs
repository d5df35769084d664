using System;
using System.IO;
using System.Linq;
using Xunit;

namespace FtpConsoleClient.Tests
{
    /// <summary>The file commands, checked on both sides.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public class FileTests : FtpTest
    {
        public FileTests(FtpServer server) : base(server)
        {
        }

        /// <summary>
        /// Creates the parent folders first, so names such as "tree/sub/y.txt" work. Returns the
        /// full path for later checks.
        /// </summary>
        string Write(string directory, string name, string content)
        {
            string path = Path.Combine(directory, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Gives the permission bits as octal digits, as chmod takes them. For example, rw-r-----
        /// is 416 and prints as "640".
        /// </summary>
        static string Mode(string path)
        {
            return Convert.ToString((int)File.GetUnixFileMode(path), 8);
        }

        [Fact]
        public void GetDownloadsIntoTheLocalDirectory()
        {
            // The stale local copy must be overwritten, not kept or renamed.
            Write(Remote, "my file.txt", "new");
            Write(Local, "my file.txt", "older copy");
            Client client = Connect();
            // The quoted name and, after the delete, the unquoted name must both reach the same
            // file with a space in it.
            client.Run("get \"my file.txt\"");
            Assert.Equal("new", File.ReadAllText(Path.Combine(Local, "my file.txt")));
            File.Delete(Path.Combine(Local, "my file.txt"));
            client.Run("get my file.txt");
            Assert.Equal("new", File.ReadAllText(Path.Combine(Local, "my file.txt")));
            // A missing file shows the server's 550 reply. The pwd after it shows the session
            // still answers.
            Assert.Contains("550 missing.txt: No such file or directory", client.Run("get missing.txt"));
            Assert.Contains("257", client.Run("pwd"));
        }

        [Fact]
        public void PutUploadsIntoTheRemoteDirectory()
        {
            Write(Local, "a b.txt", "content");
            Client client = Connect();
            client.Run("put a b.txt");
            Assert.Equal("content", File.ReadAllText(Path.Combine(Remote, "a b.txt")));
            Assert.Contains("Could not find file", client.Run("put missing.txt"));
        }

        [Fact]
        public void LongTransferShowsProgress()
        {
            // The file lives in a sibling of Remote named "slow" plus Remote's name. The cd
            // reaches it as "/" plus that name from the login root.
            string slow = Directory.CreateDirectory(Path.Combine(Server.Root, "home", "slow" + Path.GetFileName(Remote))).FullName;
            File.WriteAllBytes(Path.Combine(slow, "big.bin"), new byte[200000]);
            Client client = Connect();
            client.Run("cd /" + Path.GetFileName(slow));
            // Requires at least one progress figure from 10.0% to 99.9%. A transfer that only ever
            // reports 0% or 100% fails.
            Assert.Matches(@"\b[1-9]\d\.\d% completed\.", client.Run("get big.bin"));
            Assert.Equal(200000, new FileInfo(Path.Combine(Local, "big.bin")).Length);
        }

        [Fact]
        public void RgetFetchesTheRestOfAPartialCopy()
        {
            // Bytes 0..255 repeat, so data appended at a wrong offset would not compare equal.
            byte[] data = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(Path.Combine(Remote, "r.bin"), data);
            File.WriteAllBytes(Path.Combine(Local, "r.bin"), data.Take(2000).ToArray());
            Client client = Connect();
            // 5000 remote minus 2000 already local leaves 3000.
            Assert.Contains("3000 byte(s) downloaded", client.Run("rget r.bin"));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(Local, "r.bin")));
            Assert.Contains("local file size is equal to remote file size", client.Run("rget r.bin"));
            // Four extra bytes make the local copy longer than the remote one.
            File.AppendAllText(Path.Combine(Local, "r.bin"), "more");
            Assert.Contains("Local file is larger than remote file", client.Run("rget r.bin"));
        }

        [Fact]
        public void RputCompletesTheServersCopy()
        {
            byte[] data = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(Path.Combine(Local, "r.bin"), data);
            File.WriteAllBytes(Path.Combine(Remote, "r.bin"), data.Take(1000).ToArray());
            Client client = Connect();
            // 5000 local minus 1000 already on the server leaves 4000.
            Assert.Contains("4000 byte(s) uploaded", client.Run("rput r.bin"));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(Remote, "r.bin")));
            Assert.Contains("remote file size is equal to local file size", client.Run("rput r.bin"));
            File.AppendAllText(Path.Combine(Remote, "r.bin"), "more");
            Assert.Contains("Remote file is larger than local file", client.Run("rput r.bin"));
        }

        [Fact]
        public void PutdirUploadsTheTree()
        {
            Write(Local, "tree/x.txt", "x");
            Write(Local, "tree/sub/y.txt", "y");
            Client client = Connect();
            client.Run("putdir tree");
            Assert.Equal("x", File.ReadAllText(Path.Combine(Remote, "tree/x.txt")));
            Assert.Equal("y", File.ReadAllText(Path.Combine(Remote, "tree/sub/y.txt")));
            Assert.Contains("Path does not exist.", client.Run("putdir missing"));
        }

        [Fact]
        public void GetdirDownloadsTheTree()
        {
            Write(Remote, "tree/x.txt", "x");
            Write(Remote, "tree/sub/y.txt", "y");
            Client client = Connect();
            client.Run("getdir tree");
            Assert.Equal("x", File.ReadAllText(Path.Combine(Local, "tree/x.txt")));
            Assert.Equal("y", File.ReadAllText(Path.Combine(Local, "tree/sub/y.txt")));
        }

        [Fact]
        public void MkdirCreatesADirectory()
        {
            Connect().Run("mkdir new dir");
            Assert.True(Directory.Exists(Path.Combine(Remote, "new dir")));
        }

        [Fact]
        public void RmdirRemovesEmptyDirectoriesAndWithRWholeTrees()
        {
            Directory.CreateDirectory(Path.Combine(Remote, "empty"));
            Write(Remote, "full/sub/x.txt", "x");
            Client client = Connect();
            client.Run("rmdir empty");
            Assert.False(Directory.Exists(Path.Combine(Remote, "empty")));
            Assert.Contains("550 full: Directory not empty", client.Run("rmdir full"));
            client.Run("rmdir -r full");
            Assert.False(Directory.Exists(Path.Combine(Remote, "full")));
        }

        [Fact]
        public void DelDeletesFilesAndMatchesAfterConfirmation()
        {
            Write(Remote, "a.txt", "a");
            Write(Remote, "B.TXT", "b");
            Write(Remote, "c.log", "c");
            Write(Remote, "noext", "d");
            Write(Remote, "sub/x.log", "x");
            Write(Remote, "sub/deeper/y.txt", "y");
            Client client = Connect();
            client.Run("del c.log");
            Assert.False(File.Exists(Path.Combine(Remote, "c.log")));
            client.Run("del *.txt");
            // B.TXT is gone as well, so "*.txt" matches without regard to case. Only the top level
            // is checked, and sub is still there.
            Assert.Equal(new[] { "noext", "sub" }, Directory.GetFileSystemEntries(Remote).Select(Path.GetFileName).Order());

            // "*.*" needs a confirmation and also removes "noext", which has no dot. It leaves the
            // directory sub.
            client.Send("del *.*");
            client.Expect("Are you sure you want to delete all files [y/n]?");
            client.Run("y");
            Assert.Equal(new[] { "sub" }, Directory.GetFileSystemEntries(Remote).Select(Path.GetFileName));

            // Answering "n" must leave the tree untouched.
            client.Send("del -r sub");
            client.Expect("[y/n]?");
            client.Run("n");
            Assert.True(File.Exists(Path.Combine(Remote, "sub/x.log")));
            client.Send("del -r sub");
            client.Expect("[y/n]?");
            client.Run("y");
            // The recursive delete removes files only. The emptied directories stay, as the next
            // check shows.
            Assert.Empty(Directory.GetFiles(Remote, "*", SearchOption.AllDirectories));
            Assert.True(Directory.Exists(Path.Combine(Remote, "sub/deeper")));
        }

        [Fact]
        public void ChmodSetsModes()
        {
            string a = Write(Remote, "a.txt", "a");
            string b = Write(Remote, "b.TXT", "b");
            string c = Write(Remote, "c.log", "c");
            string x = Write(Remote, "sub/x.log", "x");
            string y = Write(Remote, "sub/deeper/y.txt", "y");
            Client client = Connect();
            client.Run("chmod 600 c.log");
            Assert.Equal("600", Mode(c));
            client.Run("chmod 640 *.txt");
            // The upper-case B.TXT matches "*.txt", and c.log keeps its earlier 600.
            Assert.Equal(new[] { "640", "640", "600" }, new[] { Mode(a), Mode(b), Mode(c) });
            client.Run("chmod -r 604 sub");
            Assert.Equal(new[] { "604", "604" }, new[] { Mode(x), Mode(y) });
            // The listing shows a mode both symbolically and in octal.
            Assert.Contains("-rw------- 600", client.Run("dir"));
        }

        [Fact]
        public void RenRenames()
        {
            Write(Remote, "old name.txt", "a");
            Client client = Connect();
            client.Run("ren \"old name.txt\" new.txt");
            Assert.Equal("a", File.ReadAllText(Path.Combine(Remote, "new.txt")));
            Assert.Contains("Usage: ren oldPath newPath", client.Run("ren new.txt"));
        }

        [Fact]
        public void CalcSumsTheSizes()
        {
            Write(Remote, "top.txt", new string('t', 100));
            Write(Remote, "top.log", new string('l', 50));
            Write(Remote, "d/a.txt", new string('a', 1000));
            Write(Remote, "d/b.log", new string('b', 24));
            Write(Remote, "d/sub/c.txt", new string('c', 512));
            Client client = Connect();
            // Without -r only d's own files count: 1000 + 24 = 1024 B, which is 1 KB. With -r,
            // c.txt adds 512, so 1536 B, which is 1.5 KB.
            Assert.Contains("Total size: 1 KB", client.Run("calc d"));
            Assert.Contains("Total size: 1.5 KB", client.Run("calc -r d"));
            // The pattern is applied to the current directory only. It picks top.txt (100 B) and
            // not d/a.txt.
            Assert.Contains("Total size: 100 B", client.Run("calc *.txt"));
            Assert.Contains("Total size: 1000 B", client.Run("calc d/*.txt"));
        }

        [Fact]
        public void TimedifMeasuresTheServersClock()
        {
            string line = Connect().Run("timedif");
            // Takes the text after "FTP server: " up to the carriage return and parses it as a
            // TimeSpan. Client and server share one clock, so the difference must be within 5
            // seconds.
            string measured = line.Split("FTP server: ")[1].Split('\r')[0];
            Assert.InRange(Math.Abs(TimeSpan.Parse(measured).TotalSeconds), 0, 5);
            // Measuring must leave no file behind in the remote directory.
            Assert.Empty(Directory.GetFiles(Remote));
        }

        [Fact]
        public void FileCommandsNeedAConnectionAndTheirArguments()
        {
            string[] commands = { "get", "put", "rget", "rput", "putdir", "getdir", "mkdir", "rmdir", "del", "chmod", "ren", "calc" };
            Client client = StartAtPrompt();
            // timedif takes no arguments, so it is checked only for the connection and not for a
            // usage line.
            foreach (string command in commands.Append("timedif"))
                Assert.Contains("Not connected.", client.Run(command + " x"));

            client.Send("open 127.0.0.1 2121");
            // Login answers the user and password prompts that open brings up.
            client.Login();
            foreach (string command in commands)
                Assert.Contains("Usage: " + command, client.Run(command));
        }
    }
}
