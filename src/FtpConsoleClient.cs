using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Atp.IO;
using Atp.Net;
using Atp.Security;
using Atp.Security.Certificates;

namespace FtpSamples
{
    /// <summary>
    /// Interactive console client: reads commands at the "Ftp&gt; " prompt, runs them against a
    /// single Ftp instance and reports errors without leaving the loop.
    /// </summary>
    class FtpConsoleClient
    {
        readonly Ftp _client;
        DateTime _operationTime = DateTime.MinValue;

        public FtpConsoleClient()
        {
            _client = new Ftp();
            // The timeout is in milliseconds, so 25000 is 25 seconds for each network operation.
            _client.Timeout = 25000;

            // Every command and reply is echoed in dark gray, so the user sees the raw protocol
            // exchange.
            _client.CommandResponse += CommandResponse;
            _client.Progress += Progress;
            // Both certificate events need an answer on the console, so TLS negotiation pauses
            // until the user responds.
            _client.CertificateReceived += _client_CertificateReceived;
            _client.CertificateRequired += _client_CertificateRequired;
        }

        [STAThread]
        static void Main(string[] args)
        {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("UltimateFtp Console Client Demo");
            Console.WriteLine("UltimateFtp is available at http://www.ftp-components.example");
            Console.WriteLine();
            Console.ResetColor();

            FtpConsoleClient frm = new FtpConsoleClient();

            // With command-line arguments, the connection and login happen before the prompt
            // appears; a failure is printed and the loop still starts.
            if (args.Length > 0)
            {
                try
                {
                    if (frm.OpenConnection(args))
                        frm.AuthenticateUser(null);
                }
                catch (Exception ex)
                {
                    ConsoleUtil.WriteError(ex.Message);
                }
            }

            frm.MainLoop();
        }

        /// <summary>
        /// Checks the total count against min..max, then counts options (arguments starting with
        /// '-') against minopts..maxopts and the rest against minparams..maxparams. An empty list
        /// comes back as null, not as an empty array, so callers must test for null before
        /// indexing.
        /// </summary>
        static bool GetOptionsAndParams(string[] parameters, int min, int max, int minopts, int maxopts,
                                        out string[] outOptions, int minparams, int maxparams, out string[] outParams)
        {
            if (parameters == null)
            {
                outOptions = null;
                outParams = null;
                // A null argument list is accepted only when zero arguments are allowed.
                return min == 0;
            }

            if (parameters.Length < min || parameters.Length > max)
            {
                outOptions = null;
                outParams = null;
                return false;
            }

            var opts = new List<string>();
            var @params = new List<string>();

            foreach (string s in parameters)
            {
                // An empty string here would throw on s[0]; every argument is assumed to hold at
                // least one character.
                if (s[0] == '-')
                    opts.Add(s);
                else
                    @params.Add(s);
            }

            bool result = (opts.Count >= minopts && opts.Count <= maxopts && @params.Count >= minparams &&
                           @params.Count <= maxparams);

            if (result)
            {
                // Example: "-r 644 /a" with 2..3 total, 0..1 options and 2..2 params gives options
                // ["-r"] and params ["644", "/a"].
                outOptions = opts.Count == 0 ? null : opts.ToArray();
                outParams = @params.Count == 0 ? null : @params.ToArray();
            }
            else
            {
                outOptions = null;
                outParams = null;
            }

            return result;
        }

        #region Password Input

        /// <summary>
        /// Reads a line without echoing it, printing "*" for each character, for password entry.
        /// Only Enter ends the input.
        /// </summary>
        public static string ReadLine()
        {
            var input = new StringBuilder();
            var inputDone = false;

            while (!inputDone)
            {
                var key = Console.ReadKey(true);
                switch (key.Key)
                {
                    case ConsoleKey.Backspace:
                        if (input.Length > 0)
                        {
                            // Backspace moves the cursor back, prints a space over the last "*",
                            // then moves back again so the next character lands in the right
                            // place.
                            input = input.Remove(input.Length - 1, 1);
                            Console.Write(key.KeyChar);
                            Console.Write(" ");
                            Console.Write(key.KeyChar);
                        }
                        break;

                    case ConsoleKey.Enter:
                        inputDone = true;
                        break;

                    default:
                        // Control characters are dropped, except Tab, which is kept as part of the
                        // password.
                        if (key.KeyChar >= 32 || key.Key == ConsoleKey.Tab)
                        {
                            input = input.Append(key.KeyChar);
                            Console.Write("*");
                        }
                        break;
                }
            }

            Console.WriteLine();
            return input.ToString();
        }

        #endregion

        #region Event Handlers

        public void CommandResponse(object sender, CommandResponseEventArgs e)
        {
            if (e.Command != null)
                ConsoleUtil.WriteLine(ConsoleColor.DarkGray, e.Command);
            else
                ConsoleUtil.WriteLine(ConsoleColor.DarkGray, e.Response);
        }

        public void Progress(object sender, FileSystemProgressEventArgs e)
        {
            // Only data-transfer states are reported, and at most about once a second.
            // _operationTime is reset before each transfer so the first report comes a second
            // after the start.
            if (e.State != TransferState.Transfering && e.State != TransferState.TransferComplete)
                return;

            if ((DateTime.Now - _operationTime).TotalSeconds <= 1)
                return;

            // Example: a Percentage of 7.25 is printed as "07.3% completed.".
            ConsoleUtil.WriteInfo("{0:00.0}% completed.", e.Percentage);
            _operationTime = DateTime.Now;
        }

        #endregion

        #region Commands

        static void ShowHelp()
        {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("!         disconnect   rmdir       timedif");
            Console.WriteLine("?         exit         user        ccc");
            Console.WriteLine("ascii     help         chmod       connect");
            Console.WriteLine("active    ls           get         del");
            Console.WriteLine("binary    mkdir        put         cls");
            Console.WriteLine("bye       open         rget        ren");
            Console.WriteLine("cd        passive      rput        calc");
            Console.WriteLine("close     pwd          putdir      ");
            Console.WriteLine("dir       quit         getdir");
            Console.ResetColor();
        }

        void CloseConnection()
        {
            if (_client.State == RemoteFileSystemState.Disconnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            ConsoleUtil.WriteInfo("Disconnecting...");
            _client.Disconnect();
        }

        bool OpenConnection(string[] parameters)
        {
            try
            {
                // Connecting again while a session is open is refused, not replaced.
                if (_client.State != RemoteFileSystemState.Disconnected)
                {
                    ConsoleUtil.WriteError("Already connected. Disconnect first.");
                    return false;
                }

                string host;

                // With no arguments, the host line is prompted for and split the same way command
                // arguments are.
                if (parameters == null || parameters.Length == 0)
                {
                    ConsoleUtil.WriteInfo(@"Usage: hostname [port] [security]
   port       The server port (eg. 21)
   security   This can be explicit(ex) or implicit(im).");
                    while (true)
                    {
                        Console.Write("Connect to: ");
                        host = Console.ReadLine();

                        if(host.Trim().Length == 0)
                            ConsoleUtil.WriteError("Host name cannot be empty");
                        else
                            break;
                    }
                    
                    parameters = ConsoleUtil.ParseParams(host);
                    if (parameters.Length == 0)
                    {
                        ConsoleUtil.WriteError("Host cannot be empty");
                        return false;
                    }
                }

                // Accepted forms: host, host port, host port security.
                if (parameters.Length > 3)
                {
                    ConsoleUtil.WriteInfo(@"Usage: hostname [port] [security]
   port    The server port (eg. 21)
   security   This can be explicit(ex) or implicit(im).");
                    return false;
                }

                host = parameters[0];
                int port = 0;
                SecurityMode secMode = SecurityMode.Unsecured;

                switch (parameters.Length)
                {
                    case 1:
                        // With only a host, the port defaults to 21 and the connection is
                        // unsecured.
                        port = 21;
                        break;

                    case 2:
                        try
                        {
                            // Any parse failure becomes -1, so the range check below also covers
                            // text that is not a number.
                            port = int.Parse(parameters[1]);
                        }
                        catch
                        {
                            port = -1;
                        }

                        // Ports must be in 1..65535.
                        if (port <= 0 || port > 65535)
                        {
                            ConsoleUtil.WriteError("Invalid port number.");
                            return false;
                        }
                        break;

                    case 3:
                        try
                        {
                            port = int.Parse(parameters[1]);
                        }
                        catch
                        {
                            port = -1;
                        }

                        if (port <= 0 || port > 65535)
                        {
                            ConsoleUtil.WriteError("Invalid port number.");
                            return false;
                        }

                        // The full words are matched without regard to case, but the short forms
                        // "im" and "ex" must be lowercase. Any other third word leaves the
                        // connection unsecured without a warning.
                        if (string.Compare(parameters[2], "implicit", true) == 0 ||
                            string.Compare(parameters[2], "im") == 0)
                        {
                            secMode = SecurityMode.ImplicitFtpsSecurity;
                        }
                        else if (string.Compare(parameters[2], "explicit", true) == 0 ||
                                 string.Compare(parameters[2], "ex") == 0)
                        {
                            secMode = SecurityMode.ExplicitFtpsSecurity;
                        }
                        break;
                }

                _client.Connect(host, port, secMode);
                return true;
            }
            catch (Exception ex)
            {
                ConsoleUtil.WriteError(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Turns a single verification flag into a message. Only GeneralError uses the numeric
        /// code, shown in hex. An unmatched flag falls back to its enum name.
        /// </summary>
        static string GetCertProblem(CertificateVerificationStatus status, int code)
        {
            switch (status)
            {
                case CertificateVerificationStatus.Expired:
                    return "Server's certificate has expired or is not valid yet.";

                case CertificateVerificationStatus.Revoked:
                    return "Server's certificate has been revoked.";

                case CertificateVerificationStatus.UnknownAuthority:
                    return "Server's certificate was issued by an unknown authority.";

                case CertificateVerificationStatus.UntrustedAuthority:
                    return "Server's certificate was issued by an untrusted authority.";

                case CertificateVerificationStatus.SignerNotFound:
                    return "Server's certificate does not chain up to a trusted root authority.";

                case CertificateVerificationStatus.Malformed:
                    return "Server's certificate is malformed.";

                case CertificateVerificationStatus.HostNameMismatch:
                    return "Server hostname does not match the certificate.";

                case CertificateVerificationStatus.GeneralError:
                    return string.Format("Error {0:x} encountered while validating server's certificate.", code);
            }

            return status.ToString();
        }

        static void _client_CertificateRequired(object sender, CertificateRequiredEventArgs e)
        {
            // The personal store of the current user is where client certificates are offered
            // from.
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection certs = store.Certificates;

            // With an empty store, no certificate is sent and the user is not prompted.
            if (certs.Count == 0)
            {
                e.Certificate = null;
                return;
            }

            Console.WriteLine("Select certificate:");
            // The loop runs to Count inclusive because entry 0 is the "skip" choice; entry i maps
            // to certs[i - 1].
            for (int i = 0; i <= certs.Count; i++)
            {
                if (i == 0)
                    Console.WriteLine("{0}. [Nothing, skip this step]", i);
                else
                    Console.WriteLine("{0}. {1}", i, certs[i - 1].SubjectName.Name);
            }

            while (true)
            {
                Console.Write("Select certificate [0 - {0}]: ", certs.Count);
                int certNo;
                try
                {
                    certNo = int.Parse(Console.ReadLine());
                }
                catch
                {
                    Console.WriteLine("ERROR: Wrong certificate index input!");
                    continue;
                }

                // Valid input is 0..Count. Choosing 0 returns without setting e.Certificate, and
                // any other number asks again.
                if (certNo > 0 && certNo <= certs.Count)
                {
                    e.Certificate = certs[certNo - 1];
                    return;
                }

                if (certNo == 0)
                    return;

                Console.WriteLine("ERROR: You must enter number between 0 and {0}.", certs.Count);
            }
        }

        static void _client_CertificateReceived(object sender, CertificateReceivedEventArgs e)
        {
            X509Certificate2 cert = e.ServerCertificate;
            CertificateVerificationStatus status = e.Status;

            // Status is a flag set. Each known flag found is cleared and explained on its own
            // line, so one certificate can list several problems.
            var statuses = (CertificateVerificationStatus[])Enum.GetValues(typeof(CertificateVerificationStatus));
            var issues = new StringBuilder();

            for (int i = 0; i < statuses.Length; i++)
            {
                if ((status & statuses[i]) == 0)
                    continue;

                status &= ~statuses[i];
                issues.AppendFormat("{0}\r\n", GetCertProblem(statuses[i], e.ErrorCode));
            }

            Console.WriteLine("Issue: " + issues);

            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("Subject: " + cert.SubjectName.Name);
            Console.WriteLine("Issuer: " + cert.IssuerName.Name);
            Console.WriteLine("Effective Date: " + cert.NotBefore);
            Console.WriteLine("Expiry Date: " + cert.NotAfter);
            Console.ResetColor();
            Console.Write("Do you want to accept this certificate (Add to trusted list, Yes, No) [a,y,n]?");

            // "a" adds the certificate to the trusted list, "y" accepts it for this connection,
            // and any other answer leaves it rejected.
            string ans = Console.ReadLine().Trim().ToLower();
            if (ans == "a")
            {
                e.AddToTrustedRoot = true;
                return;
            }

            if (ans == "y")
                e.Accept = true;
        }

        void Ccc()
        {
            if (_client.State == RemoteFileSystemState.Disconnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            // CCC drops encryption on the control channel, so it only makes sense on a secured
            // connection.
            if (!_client.IsConnectionSecured)
            {
                ConsoleUtil.WriteError("The control connection is not secured.");
                return;
            }

            _client.ClearCommandChannel();
        }

        void AuthenticateUser(string[] parameters)
        {
            if (_client.State == RemoteFileSystemState.Disconnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            string username = null;

            // With no argument, the user name is prompted for. More than one argument prints usage
            // and sends nothing.
            if (parameters == null || parameters.Length == 0)
            {
                Console.Write("User: ");
                username = Console.ReadLine();
            }
            else if (parameters.Length != 1)
            {
                ConsoleUtil.WriteInfo("Usage: auth [username]");
                return;
            }
            else
                username = parameters[0];

            Console.Write("Password: ");
            // The password is always read without echo, even when the user name came from the
            // command line.
            string password = ReadLine();
            _client.Authenticate(username, password);
        }

        void ShowCurrentDirectory()
        {
            if (_client.State == RemoteFileSystemState.Disconnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            _client.GetCurrentDirectory();
        }

        void SetFilePermissions(string[] parameters)
        {
            if (_client.State == RemoteFileSystemState.Disconnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            string[] @params;
            string[] opts;

            // chmod takes 2 to 3 arguments: an optional single option and exactly two params, mode
            // and path.
            if (!GetOptionsAndParams(parameters, 2, 3, 0, 1, out opts, 2, 2, out @params))
            {
                ConsoleUtil.WriteInfo(@"Usage: chmod [-r] mode names
   -r           Set permissions of specified files from all subdirectories.
   mode         The desired numeric permissions (e.g 644 - This gives the file
                read/write by the owner and only read by everyone else
                (-rw-r--r--)).
   names        Specifies a list of one or more files or directories.
                Wildcards may be used to set multiple files. If a directory
                is specified, all files within the directory will be set.");
                return;
            }

            // Any option other than "-r" passes validation but is treated as non-recursive.
            bool recursive = opts != null && opts[0] == "-r";
            string permissions = @params[0];
            string remotepath = @params[1];
            string path = FileSystemPath.GetRemoteDirectoryName(remotepath);
            string filename = FileSystemPath.GetRemoteFileName(remotepath);

            // In recursive mode with no wildcard, the path is taken as a directory and every file
            // in it is matched. Example: "chmod -r 644 /www" becomes path "/www" with filename
            // "*.*".
            if (recursive && filename.IndexOfAny(new[] { '*', '?' }) == -1)
            {
                path = remotepath;
                filename = "*.*";
            }

            // A wildcard in the name routes the request to the multi-file call with a name filter;
            // otherwise a single path is changed.
            if (filename.IndexOfAny(new[] { '*', '?' }) != -1)
                _client.SetMultipleFilesPermissions(path, permissions, recursive,
                                                    new NameSearchCondition(filename));
            else
                _client.SetFilePermissions(remotepath, permissions);
        }

        void ChangeDirectory(string[] parameters, string rawParams)
        {
            if (_client.State == RemoteFileSystemState.Disconnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            // The raw text after the command is used, so a directory name with spaces reaches the
            // server as one path. A null argument list is the "cd/" and "cd\" shortcuts, which
            // pass "/".
            if (parameters == null || parameters.Length >= 1)
                _client.SetCurrentDirectory(rawParams);
            ShowCurrentDirectory();
        }

        void ChangeDirectoryUp()
        {
            if (_client.State == RemoteFileSystemState.Disconnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            _client.SetCurrentDirectory("..");
            ShowCurrentDirectory();
        }

        void DeleteFiles(string[] parameters)
        {
            if (_client.State == RemoteFileSystemState.Disconnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            string[] @params;
            string[] opts;

            if (!GetOptionsAndParams(parameters, 1, 2, 0, 1, out opts, 1, 1, out @params))
            {
                ConsoleUtil.WriteInfo(@"Usage: del [-r] names
   -r           Delete specified files from all subdirectories.
   names        Specifies a list of one or more files or directories.
                Wildcards may be used to delete multiple files. If a directory
                is specified, all files within the directory will be deleted.");
                return;
            }

            bool recursive = opts != null && opts[0] == "-r";
            string remotepath = @params[0];
            string path = FileSystemPath.GetRemoteDirectoryName(remotepath);
            string filename = FileSystemPath.GetRemoteFileName(remotepath);

            // Same rule as chmod: recursive with no wildcard means every file under that
            // directory.
            if (recursive && filename.IndexOfAny(new[] { '*', '?' }) == -1)
            {
                path = remotepath;
                filename = "*.*";
            }

            if (filename.IndexOfAny(new[] { '*', '?' }) != -1)
            {
                // Only the exact pattern "*.*" asks for confirmation. The prompt repeats until the
                // answer is exactly "y" or "n", in lowercase.
                if (filename == "*.*")
                {
                    while (true)
                    {
                        Console.Write("Are you sure you want to delete all files [y/n]?");
                        string ans = Console.ReadLine();
                        if (ans == "n")
                            return;
                        if (ans == "y")
                            break;
                    }
                }

                _client.DeleteDirectory(path, recursive, filename);
            }
            else
                _client.DeleteFile(remotepath);
        }

        void CalculateFiles(string[] parameters)
        {
            if (_client.State == RemoteFileSystemState.Disconnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            string[] @params;
            string[] opts;

            if (!GetOptionsAndParams(parameters, 1, 2, 0, 1, out opts, 1, 1, out @params))
            {
                ConsoleUtil.WriteInfo(@"Usage: calc [-r] names
   -r           Calculate total size of the specified files from all
                subdirectories.
   names        Specifies a list of one or more files or directories.
                Wildcards may be used to delete multiple files. If a directory
                is specified, all files within the directory will be calculates.");
                return;
            }

            bool recursive = opts != null && opts[0] == "-r";
            string remotepath = @params[0];
            string path = FileSystemPath.GetRemoteDirectoryName(remotepath);
            string filename = FileSystemPath.GetRemoteFileName(remotepath);

            if (recursive && filename.IndexOfAny(new[] { '*', '?' }) == -1)
            {
                path = remotepath;
                filename = "*.*";
            }

            // Without a wildcard, the whole path is measured as a directory, recursively or not
            // depending on -r.
            long sz = filename.IndexOfAny(new[] { '*', '?' }) != -1
                          ? _client.GetDirectorySize(path, recursive, filename)
                          : _client.GetDirectorySize(remotepath, recursive);

            ConsoleUtil.WriteInfo("Total size: " + FormatSize(sz));
        }

        void Quit()
        {
            if (_client.State != RemoteFileSystemState.Disconnected)
                CloseConnection();

            ConsoleUtil.WriteInfo("Thanks for using UltimateFtp .NET");
        }

        void SwitchToAsciiTransMode()
        {
            if (_client.State == RemoteFileSystemState.Disconnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            ConsoleUtil.WriteInfo("Transfer type is switched to ASCII.");
            _client.TransferType = FtpTransferType.Ascii;
        }

        void SwitchToBinaryTransMode()
        {
            if (_client.State == RemoteFileSystemState.Disconnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            ConsoleUtil.WriteInfo("Transfer type is switched to BINARY.");
            _client.TransferType = FtpTransferType.Binary;
        }

        void SwitchToActiveMode()
        {
            // Active and passive mode can be set while disconnected; they take effect on later
            // transfers.
            _client.Passive = false;
            ConsoleUtil.WriteInfo("Passive mode is off.");
        }

        void SwitchToPassiveMode()
        {
            _client.Passive = true;
            ConsoleUtil.WriteInfo("Passive mode is on.");
        }

        void MakeDirectory(string[] parameters, string rawParams)
        {
            if (_client.State == RemoteFileSystemState.Disconnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            // The check uses the split arguments, but the raw text is sent, so a directory name
            // may contain spaces. A null argument list would throw here.
            if (parameters.Length == 0)
            {
                ConsoleUtil.WriteInfo("Usage: mkdir dirname");
                return;
            }

            _client.CreateDirectory(rawParams);
        }

        void RemoveDirectory(string[] parameters)
        {
            if (_client.State == RemoteFileSystemState.Disconnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            string[] @params;
            string[] opts;

            if (!GetOptionsAndParams(parameters, 1, 2, 0, 1, out opts, 1, 1, out @params))
            {
                ConsoleUtil.WriteInfo(@"Usage: rmdir [-r] dirname
   -r      Removes all directories and files in the specified directory
           in addition to the directory itself. Used to remove a directory tree.");
                return;
            }

            bool recursive = opts != null && opts[0] == "-r";
            string path = @params[0];

            // Any option at all, even an invalid one, goes through the overload with the recursive
            // flag.
            if(opts != null)
                _client.DeleteDirectory(path, recursive);
            else
                _client.DeleteDirectory(path);
        }

        void ShowFiles(string[] parameters, string rawParams)
        {
            if (_client.State == RemoteFileSystemState.Disconnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            // With a directory argument, the listing switches into it and the finally block
            // switches back, so the working directory is unchanged afterwards. If the target is
            // already the current directory, no restore is needed.
            string olddir = null;
            // Resets the throttle so progress output during the listing waits a full second.
            _operationTime = DateTime.Now;

            if (!string.IsNullOrEmpty(rawParams))
            {
                olddir = _client.GetCurrentDirectory();
                _client.SetCurrentDirectory(rawParams);
                if (olddir == rawParams)
                    olddir = null;
            }

            try
            {
                var files = _client.ListDirectory();
                long size = 0;
                int count = 0;

                for (int i =0;i < files.Count;i++)
                {
                    var file = files[i];
                    if (file.FilePermissions != null)
                        Console.Write(file.FilePermissions + " " +
                                      Convert.ToString((int)file.FilePermissionsEnum, 16).PadLeft(3, '0') + " ");
                    else
                    {
                        // If the server gave no permissions, only a type letter is shown, followed
                        // by "???".
                        if (file.IsSymlink)
                            Console.Write("s ");
                        else if (file.IsDirectory)
                            Console.Write("d ");
                        else
                            Console.Write("- ");
                        Console.Write("??? ");
                    }
                    var dt = file.LastWriteTime;
                    // The "u" format starts with "yyyy-MM-dd HH:mm", which is the first 16
                    // characters kept here.
                    Console.Write(dt.ToString("u").Substring(0, 16));
                    Console.Write(FormatSize(file.Length).PadLeft(10, ' '));
                    Console.Write(" {0}", file.Name);
                    if (file.IsSymlink)
                        Console.Write(" -> " + file.SymlinkPath);
                    Console.WriteLine();
                    // The total size includes every entry, but "." and ".." are left out of the
                    // count.
                    size += file.Length;

                    if (file.Name != "." && file.Name != "..")
                        count++;
                }

                ConsoleUtil.WriteInfo("{0} ftp file(s) found - {1}", count, FormatSize(size));
            }
            finally
            {
                if (olddir != null)
                    _client.SetCurrentDirectory(olddir);
            }
        }

        void ListNameOnly()
        {
            if (_client.State == RemoteFileSystemState.Disconnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            _operationTime = DateTime.Now;
            var files = _client.ListDirectory();

            for (int i = 0; i < files.Count; i++)
            {
                var file = files[i];

                Console.WriteLine(file.Name);
            }
        }

        void GetFile(string[] parameters, string rawParams)
        {
            if (_client.State == RemoteFileSystemState.Disconnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            if (parameters.Length == 0)
            {
                ConsoleUtil.WriteInfo("Usage: get remotePath");
                return;
            }

            try
            {
                _operationTime = DateTime.Now;
                string remotepath = rawParams;
                // The local file takes the remote file's name and is written to the current local
                // directory. FTP errors are passed on to the main loop, which decides whether to
                // disconnect; other errors, such as local I/O, are only printed.
                _client.DownloadFile(remotepath, Path.GetFileName(remotepath));
            }
            catch (Exception ex)
            {
                if (ex is FtpException)
                    throw;

                ConsoleUtil.WriteError(ex.Message);
            }
        }

        void ResumeGetFile(string[] parameters, string rawParams)
        {
            if (_client.State == RemoteFileSystemState.Disconnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            if (parameters.Length == 0)
            {
                ConsoleUtil.WriteInfo("Usage: rget remotePath");
                return;
            }

            string remotepath = rawParams;
            long bytesWritten = _client.ResumeDownloadFile(remotepath, Path.GetFileName(remotepath));
            // A result of -1 means the local copy is larger than the remote file, and 0 means the
            // sizes already match; neither transfers anything.
            switch (bytesWritten)
            {
                case -1:
                    ConsoleUtil.WriteInfo("Local file is larger than remote file");
                    return;

                case 0:
                    ConsoleUtil.WriteInfo(
                        "File has been already downloaded - local file size is equal to remote file size");
                    return;
            }

            ConsoleUtil.WriteInfo("{0} byte(s) downloaded", bytesWritten);
        }

        void UploadDirectory(string[] parameters, string rawParams)
        {
            if (_client.State == RemoteFileSystemState.Disconnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            if (parameters.Length == 0)
            {
                ConsoleUtil.WriteInfo("Usage: putdir localPath");
                return;
            }

            string localPath = rawParams;
            if (!Directory.Exists(localPath))
            {
                ConsoleUtil.WriteError("Path does not exist.");
                return;
            }

            _operationTime = DateTime.Now;
            // The remote target is the last component of the local path. Example: "C:\data\logs"
            // is uploaded as "logs" in the current remote directory.
            string remotepath = Path.GetFileName(localPath);
            _client.UploadFiles(localPath, remotepath);
        }

        void GetDirectory(string[] parameters, string rawParams)
        {
            if (_client.State == RemoteFileSystemState.Disconnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            if (parameters.Length == 0)
            {
                ConsoleUtil.WriteInfo("Usage: getdir remotePath");
                return;
            }

            string remotepath = rawParams;
            _operationTime = DateTime.Now;
            _client.DownloadFiles(remotepath, Path.GetFileName(remotepath));
        }

        public void GetTimeDif()
        {
            if (_client.State == RemoteFileSystemState.Disconnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            TimeSpan tDiff = _client.GetServerTimeDifference();
            ConsoleUtil.WriteInfo("Time difference between the client PC and the FTP server: " + tDiff);
        }

        void UploadFile(string[] parameters, string rawParams)
        {
            if (_client.State == RemoteFileSystemState.Disconnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            if (parameters.Length == 0)
            {
                ConsoleUtil.WriteInfo("Usage: put localPath");
                return;
            }

            try
            {
                string localPath = rawParams;
                _operationTime = DateTime.Now;
                _client.UploadFile(localPath, Path.GetFileName(localPath));
            }
            catch (Exception ex)
            {
                if (ex is FtpException)
                    throw;

                ConsoleUtil.WriteError(ex.Message);
            }
        }

        void ResumePutFile(string[] parameters, string rawParams)
        {
            if (_client.State == RemoteFileSystemState.Disconnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            if (parameters.Length == 0)
            {
                ConsoleUtil.WriteInfo("Usage: rput localPath");
                return;
            }

            _operationTime = DateTime.Now;
            string localPath = rawParams;
            long bytesWritten = _client.ResumeUploadFile(localPath, Path.GetFileName(localPath));

            // Mirrors resumed download, with the roles reversed: -1 means the remote file is
            // larger, 0 means the sizes are equal.
            switch (bytesWritten)
            {
                case -1:
                    ConsoleUtil.WriteInfo("Remote file is larger than local file");
                    return;

                case 0:
                    ConsoleUtil.WriteInfo(
                        "File has been already uploaded - remote file size is equal to local file size");
                    return;
            }

            ConsoleUtil.WriteInfo("{0} byte(s) uploaded", bytesWritten);
        }

        void RenameFile(string[] parameters)
        {
            if (_client.State == RemoteFileSystemState.Disconnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            // Uses the split arguments, so paths with spaces must be quoted to count as one
            // argument each.
            if (parameters.Length != 2)
            {
                ConsoleUtil.WriteInfo("Usage: ren oldPath newPath");
                return;
            }

            _client.Rename(parameters[0], parameters[1]);
        }

        public void MainLoop()
        {
            while (true)
            {
                Console.Write("Ftp> ");
                // ReadLine returns null at the end of input, which quits as "quit" does.
                string line = (Console.ReadLine() ?? "quit").Trim();

                string[] @params = ConsoleUtil.ParseParams(line);
                // This assumes ParseParams always returns at least one element, even for an empty
                // line.
                string cmd = @params[0];

                if (cmd.Length == 0)
                    continue;
                    
                string[] command = new string[@params.Length - 1];

                for(int i=0;i<command.Length;i++)
                    command[i] = @params[i + 1];

                // rawParams is everything after the first space or tab, with surrounding quotes
                // and whitespace trimmed. Example: get "my file.txt" gives rawParams my file.txt.
                int sep = line.IndexOfAny(new[] { '\t', ' ' });
                string rawParams;

                if (sep != -1)
                    rawParams = line.Substring(sep + 1).Trim('\t', ' ', '"');
                else
                    rawParams = string.Empty;

                try
                {
                    switch (cmd)
                    {
                        case "bye":
                        case "!":
                        case "exit":
                        case "quit":
                            Quit();
                            return;

                        case "disconnect":
                        case "close":
                            CloseConnection();
                            break;

                        case "connect":
                        case "open":
                            if (OpenConnection(command))
                                AuthenticateUser(null);
                            break;

                        case "user":
                            AuthenticateUser(command);
                            break;

                        case "?":
                        case "help":
                            ShowHelp();
                            break;

                        case "del":
                            DeleteFiles(command);
                            break;

                        case "ccc":
                            Ccc();
                            break;

                        case "ascii":
                            SwitchToAsciiTransMode();
                            break;

                        case "binary":
                            SwitchToBinaryTransMode();
                            break;

                        case "active":
                            SwitchToActiveMode();
                            break;

                        case "passive":
                            SwitchToPassiveMode();
                            break;

                        case "cd":
                            ChangeDirectory(command, rawParams);
                            break;

                        case "cd..":
                            ChangeDirectoryUp();
                            break;

                        case "cd\\":
                            ChangeDirectory(null, "/");
                            break;

                        case "cd/":
                            ChangeDirectory(null, "/");
                            break;

                        case "pwd":
                            ShowCurrentDirectory();
                            break;

                        case "chmod":
                            SetFilePermissions(command);
                            break;

                        case "mkdir":
                            MakeDirectory(command, rawParams);
                            break;

                        case "rmdir":
                            RemoveDirectory(command);
                            break;

                        case "get":
                            GetFile(command, rawParams);
                            break;

                        case "put":
                            UploadFile(command, rawParams);
                            break;

                        case "rget":
                            ResumeGetFile(command, rawParams);
                            break;

                        case "rput":
                            ResumePutFile(command, rawParams);
                            break;

                        case "putdir":
                            UploadDirectory(command, rawParams);
                            break;

                        case "getdir":
                            GetDirectory(command, rawParams);
                            break;

                        case "timedif":
                            GetTimeDif();
                            break;

                        case "dir":
                            ShowFiles(command, rawParams);
                            break;

                        case "ls":
                            // Only the exact form "ls -l" gives the detailed listing of the
                            // current directory; any other arguments list names only.
                            if (command.Length == 1 && command[0] == "-l")
                                ShowFiles(null, null);
                            else
                                ListNameOnly();
                            break;

                        case "cls":
                            Console.Clear();
                            break;

                        case "ren":
                            RenameFile(command);
                            break;

                        case "calc":
                            CalculateFiles(command);
                            break;

                        default:
                            ConsoleUtil.WriteError(string.Format("'{0}' is not recognized as a supported command.", cmd));
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Every command error is printed and the loop goes on. The connection is
                    // dropped only for an FTP error whose message starts with "not supported", and
                    // not when the status is cancel or busy.
                    var ftpex = ex as FtpException;

                    ConsoleUtil.WriteError(ex.Message);
                    if (ftpex != null && ftpex.Status != FtpExceptionStatus.TransferCanceled &&
                        ftpex.Status != FtpExceptionStatus.ServerBusy && ftpex.Message.IndexOf("not supported") == 0)
                        _client.Disconnect();
                }
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// 1024-based units with at most one decimal. Example: 1536 gives "1.5 KB", and 1048576
        /// gives "1 MB". Below 1024 the exact byte count is shown.
        /// </summary>
        public static string FormatSize(long size)
        {
            if (size < 1024)
                return size + " B";

            if (size < 1048576)
                return string.Format("{0:#.#} KB", size / 1024.0f);

            if (size >= 1073741824)
                return string.Format("{0:#.#} GB", size / 1024.0f / 1024.0f / 1024.0f);

            return string.Format("{0:#.#} MB", size / 1024.0f / 1024.0f);
        }

        #endregion
    }
}
