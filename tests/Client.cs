using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace FtpConsoleClient.Tests
{
    /// <summary>
    /// Runs the tests' FTP server (tests/ftp-server.sh) for all the tests: user tester, password
    /// secret, serving Root/home on 127.0.0.1 ports 2121 and 9990.
    /// </summary>
    public sealed class FtpServer : IDisposable
    {
        readonly Process _server;

        public FtpServer()
        {
            Root = Directory.CreateTempSubdirectory("ftp-server-").FullName;
            _server = Process.Start("sh", new[] { Path.Combine(AppContext.BaseDirectory, "ftp-server.sh"), Root });

            for (var deadline = DateTime.Now.AddSeconds(30); ; Thread.Sleep(100))
            {
                try
                {
                    using (new TcpClient("127.0.0.1", 2121))
                        return;
                }
                catch (SocketException) when (DateTime.Now < deadline && !_server.HasExited)
                {
                }
            }
        }

        public string Root { get; }

        public void Dispose()
        {
            _server.Kill(true);
            _server.WaitForExit();
            Directory.Delete(Root, true);
        }
    }

    [CollectionDefinition("ftp")]
    public class FtpCollection : ICollectionFixture<FtpServer>
    {
    }

    /// <summary>
    /// The built client in a pseudo-terminal (util-linux script), typed at as a user does. Its
    /// current directory is a fresh local one and HOME a fresh one, for the certificate stores.
    /// </summary>
    public sealed class Client : IDisposable
    {
        readonly Process _process;
        readonly StringBuilder _output = new StringBuilder();
        int _seen;

        public Client(string arguments, string localDirectory, string home)
        {
            string program = Path.Combine(AppContext.BaseDirectory, "FtpConsoleClient.dll");
            var start = new ProcessStartInfo("script", new[] { "-qec", "dotnet " + program + " " + arguments, "/dev/null" })
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = localDirectory
            };
            start.Environment["HOME"] = home;
            start.Environment["TERM"] = "xterm";
            _process = Process.Start(start);
            new Thread(() =>
            {
                int c;
                while ((c = _process.StandardOutput.Read()) != -1)
                    lock (_output)
                        _output.Append((char)c);
            }) { IsBackground = true }.Start();
        }

        /// <summary>All that the program printed, with its colour sequences.</summary>
        public string RawOutput
        {
            get
            {
                lock (_output)
                    return _output.ToString();
            }
        }

        /// <summary>Waits for text after what was seen before; returns the text up to it, without colour sequences.</summary>
        public string Expect(string text)
        {
            for (var deadline = DateTime.Now.AddSeconds(40); ; Thread.Sleep(20))
            {
                string output = Regex.Replace(RawOutput, @"\x1b\[[0-9;?]*[A-Za-z]", "");
                int at = output.IndexOf(text, _seen, StringComparison.Ordinal);
                if (at >= 0)
                {
                    string result = output.Substring(_seen, at + text.Length - _seen);
                    _seen = at + text.Length;
                    return result;
                }

                if (DateTime.Now > deadline)
                    throw new TimeoutException("'" + text + "' not seen after: " + output.Substring(_seen));
            }
        }

        public void Send(string line)
        {
            _process.StandardInput.Write(line + "\n");
            _process.StandardInput.Flush();
        }

        /// <summary>Types a command and returns what it printed up to the next prompt.</summary>
        public string Run(string command)
        {
            Send(command);
            return Expect("Ftp> ");
        }

        public string Login(string user = "tester", string password = "secret")
        {
            string output = Expect("User: ");
            Send(user);
            output += Expect("Password: ");
            Send(password);
            return output + Expect("Ftp> ");
        }

        /// <summary>Types quit and returns the program's exit code.</summary>
        public int Quit()
        {
            Send("quit");
            Expect("Thanks for using UltimateFtp .NET");
            return ExitCode();
        }

        public int ExitCode()
        {
            Assert.True(_process.WaitForExit(20000));
            return _process.ExitCode;
        }

        public void Dispose()
        {
            if (!_process.HasExited)
                _process.Kill(true);
        }
    }

    /// <summary>
    /// Each test has a fresh directory on the server (Remote) and a fresh local one (Local).
    /// </summary>
    [Collection("ftp")]
    public abstract class FtpTest : IDisposable
    {
        protected readonly FtpServer Server;
        protected readonly string Remote;
        protected readonly string Local = Directory.CreateTempSubdirectory("ftp-local-").FullName;
        protected readonly string Home = Directory.CreateTempSubdirectory("ftp-home-").FullName;
        Client _client;

        protected FtpTest(FtpServer server)
        {
            Server = server;
            Remote = Directory.CreateDirectory(Path.Combine(server.Root, "home", Guid.NewGuid().ToString("N"))).FullName;
        }

        protected Client Start(string arguments = "")
        {
            _client?.Dispose();
            return _client = new Client(arguments, Local, Home);
        }

        /// <summary>Starts the client without arguments and waits for its first prompt.</summary>
        protected Client StartAtPrompt()
        {
            Client client = Start();
            client.Expect("Ftp> ");
            return client;
        }

        /// <summary>Starts the client on the plain connection, logs in and changes to Remote.</summary>
        protected Client Connect()
        {
            Client client = Start("127.0.0.1 2121");
            client.Login();
            client.Run("cd " + Path.GetFileName(Remote));
            return client;
        }

        public void Dispose()
        {
            _client?.Dispose();
            Directory.Delete(Local, true);
            Directory.Delete(Home, true);
        }
    }
}
