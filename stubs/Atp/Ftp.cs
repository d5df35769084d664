// Replacement for the Atp FTP component (namespace Atp.Net), built on FluentFTP: the Ftp class
// with only the members that the console client calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Atp.IO;
using Atp.Security;
using FluentFTP;
using FluentFTP.Client.BaseClient;

namespace Atp.Net
{
    public class Ftp
    {
        readonly Session _session = new Session();
        X509Certificate _acceptedCertificate;

        public Ftp()
        {
            _session.Config.LogUserName = true;
            _session.Config.LogDurations = false;
            // Paths such as ".." and "../a.txt" are the user's to give.
            _session.Config.SanitizeTraversal = false;
            _session.LegacyLogger = Log;
            _session.ValidateCertificate += ValidateCertificate;
        }

        public event EventHandler<CommandResponseEventArgs> CommandResponse;
        public event EventHandler<FileSystemProgressEventArgs> Progress;
        public event EventHandler<CertificateReceivedEventArgs> CertificateReceived;
        public event EventHandler<CertificateRequiredEventArgs> CertificateRequired;

        /// <summary>In milliseconds, for connecting, reading and data connections.</summary>
        public int Timeout
        {
            get { return _session.Config.ReadTimeout; }
            set
            {
                _session.Config.ConnectTimeout = value;
                _session.Config.ReadTimeout = value;
                _session.Config.DataConnectionConnectTimeout = value;
                _session.Config.DataConnectionReadTimeout = value;
            }
        }

        public RemoteFileSystemState State
        {
            get { return _session.IsConnected ? RemoteFileSystemState.Connected : RemoteFileSystemState.Disconnected; }
        }

        public bool IsConnectionSecured
        {
            get { return _session.IsEncrypted; }
        }

        public FtpTransferType TransferType
        {
            get { return _session.Config.DownloadDataType == FtpDataType.ASCII ? FtpTransferType.Ascii : FtpTransferType.Binary; }
            set
            {
                FtpDataType type = value == FtpTransferType.Ascii ? FtpDataType.ASCII : FtpDataType.Binary;
                _session.Config.DownloadDataType = type;
                _session.Config.UploadDataType = type;
            }
        }

        /// <summary>True: EPSV/PASV; false: EPRT/PORT.</summary>
        public bool Passive
        {
            get { return _session.Config.DataConnectionType == FtpDataConnectionType.AutoPassive; }
            set { _session.Config.DataConnectionType = value ? FtpDataConnectionType.AutoPassive : FtpDataConnectionType.AutoActive; }
        }

        /// <summary>Opens the control connection and reads the greeting; the login is Authenticate's.</summary>
        public void Connect(string host, int port, SecurityMode security)
        {
            _session.Host = host;
            _session.Port = port;
            _session.Config.EncryptionMode = security == SecurityMode.ExplicitFtpsSecurity ? FtpEncryptionMode.Explicit
                                           : security == SecurityMode.ImplicitFtpsSecurity ? FtpEncryptionMode.Implicit
                                           : FtpEncryptionMode.None;
            _session.Config.ClientCertificates.Clear();
            _acceptedCertificate = null;

            if (security != SecurityMode.Unsecured && CertificateRequired != null)
            {
                var e = new CertificateRequiredEventArgs();
                CertificateRequired(this, e);
                if (e.Certificate != null)
                    _session.Config.ClientCertificates.Add(e.Certificate);
            }

            Run(() => _session.Connect());
        }

        public void Authenticate(string userName, string password)
        {
            Run(() => _session.Login(userName, password));
        }

        public void Disconnect()
        {
            _session.Disconnect();
        }

        /// <summary>Sends CCC; the control connection goes on in plain text.</summary>
        public void ClearCommandChannel()
        {
            Execute("CCC");
            _session.EndEncryption();
        }

        /// <summary>Sends PWD, so that its reply is shown, and returns the path.</summary>
        public string GetCurrentDirectory()
        {
            _session.Status.LastWorkingDir = null;
            return Run(() => _session.GetWorkingDirectory());
        }

        public void SetCurrentDirectory(string path)
        {
            Execute("CWD " + path);
            _session.Status.LastWorkingDir = null;
        }

        public FtpFileInfoCollection ListDirectory()
        {
            var files = new FtpFileInfoCollection();
            foreach (FtpListItem item in Run(() => _session.GetListing("", FtpListOption.ForceList)))
                files.Add(new FtpFileInfo(item));
            return files;
        }

        public void CreateDirectory(string path)
        {
            Execute("MKD " + path);
        }

        /// <summary>Removes an empty directory.</summary>
        public void DeleteDirectory(string path)
        {
            Execute("RMD " + path);
        }

        /// <summary>Removes a directory; when recursive, with all its files and subdirectories.</summary>
        public void DeleteDirectory(string path, bool recursive)
        {
            if (recursive)
                Run(() => _session.DeleteDirectory(path));
            else
                DeleteDirectory(path);
        }

        /// <summary>
        /// Deletes the files of the directory that match the mask, and when recursive those of
        /// all its subdirectories, which stay.
        /// </summary>
        public void DeleteDirectory(string path, bool recursive, string mask)
        {
            foreach (FtpListItem file in ListFiles(path, recursive, new NameSearchCondition(mask)))
                DeleteFile(file.FullName);
        }

        public void DeleteFile(string path)
        {
            Run(() => _session.DeleteFile(path));
        }

        public void Rename(string oldPath, string newPath)
        {
            Run(() => _session.Rename(oldPath, newPath));
        }

        /// <summary>Sets a mode such as "644" (SITE CHMOD).</summary>
        public void SetFilePermissions(string path, string permissions)
        {
            Run(() => _session.SetFilePermissions(path, int.Parse(permissions)));
        }

        public void SetMultipleFilesPermissions(string path, string permissions, bool recursive,
                                                NameSearchCondition condition)
        {
            foreach (FtpListItem file in ListFiles(path, recursive, condition))
                SetFilePermissions(file.FullName, permissions);
        }

        /// <summary>The sum of the sizes of the directory's files, and when recursive those of its subdirectories.</summary>
        public long GetDirectorySize(string path, bool recursive)
        {
            return GetDirectorySize(path, recursive, "*.*");
        }

        public long GetDirectorySize(string path, bool recursive, string mask)
        {
            return ListFiles(path, recursive, new NameSearchCondition(mask)).Sum(file => file.Size);
        }

        public void DownloadFile(string remotePath, string localPath)
        {
            // With a progress callback FluentFTP stops at the binary size, which cuts short an
            // ASCII transfer; without one it reads to the end.
            bool ascii = TransferType == FtpTransferType.Ascii;
            Transfer(progress => _session.DownloadFile(localPath, remotePath, FtpLocalExists.Overwrite, FtpVerify.None, ascii ? null : progress));
        }

        public void UploadFile(string localPath, string remotePath)
        {
            using (FileStream stream = File.OpenRead(localPath))
                Transfer(progress => _session.UploadStream(stream, remotePath, FtpRemoteExists.Overwrite, false, progress));
        }

        /// <summary>
        /// Fetches the rest of a partial local copy and returns the bytes fetched: 0 where the
        /// sizes are equal, -1 where the local file is larger.
        /// </summary>
        public long ResumeDownloadFile(string remotePath, string localPath)
        {
            long remoteSize = Run(() => _session.GetFileSize(remotePath));
            long localSize = File.Exists(localPath) ? new FileInfo(localPath).Length : 0;
            // A missing remote file (-1) goes on to the download, which reports the server's 550.
            if (remoteSize >= 0 && localSize >= remoteSize)
                return localSize == remoteSize ? 0 : -1;

            Transfer(progress => _session.DownloadFile(localPath, remotePath, FtpLocalExists.Resume, FtpVerify.None, progress));
            return remoteSize - localSize;
        }

        /// <summary>Completes the server's copy; returns as ResumeDownloadFile does, the other way.</summary>
        public long ResumeUploadFile(string localPath, string remotePath)
        {
            long localSize = new FileInfo(localPath).Length;
            long remoteSize = Math.Max(Run(() => _session.GetFileSize(remotePath)), 0);
            if (remoteSize >= localSize)
                return remoteSize == localSize ? 0 : -1;

            Transfer(progress => _session.UploadFile(localPath, remotePath, FtpRemoteExists.Resume, false, FtpVerify.None, progress));
            return localSize - remoteSize;
        }

        /// <summary>Uploads a local directory tree, creating what is missing.</summary>
        public void UploadFiles(string localPath, string remotePath)
        {
            Transfer(progress => _session.UploadDirectory(localPath, remotePath, FtpFolderSyncMode.Update, FtpRemoteExists.Overwrite, FtpVerify.None, null, progress));
        }

        public void DownloadFiles(string remotePath, string localPath)
        {
            // FluentFTP places the files of a relative remote path one level too deep.
            remotePath = _session.AbsolutePath(remotePath);
            Transfer(progress => _session.DownloadDirectory(localPath, remotePath, FtpFolderSyncMode.Update, FtpLocalExists.Overwrite, FtpVerify.None, null, progress));
        }

        /// <summary>
        /// The server's clock less this machine's, from the modification time that the server
        /// gives a file it has just written.
        /// </summary>
        public TimeSpan GetServerTimeDifference()
        {
            string name = Guid.NewGuid().ToString("N") + ".tmp";
            Run(() => _session.UploadBytes(new byte[1], name));
            DateTime now = DateTime.UtcNow;
            try
            {
                return Run(() => _session.GetModifiedTime(name)) - now;
            }
            finally
            {
                DeleteFile(name);
            }
        }

        List<FtpListItem> ListFiles(string path, bool recursive, NameSearchCondition condition)
        {
            FtpListItem[] items = Run(() => _session.GetListing(path, recursive ? FtpListOption.Recursive : FtpListOption.Auto));
            return items.Where(item => item.Type == FtpObjectType.File && condition.IsMatch(item.Name)).ToList();
        }

        void Transfer<T>(Func<Action<FtpProgress>, T> transfer)
        {
            Run(() => transfer(progress => OnProgress(TransferState.Transfering, progress.Progress)));
            OnProgress(TransferState.TransferComplete, 100);
        }

        void OnProgress(TransferState state, double percentage)
        {
            if (Progress != null)
                Progress(this, new FileSystemProgressEventArgs(state, percentage));
        }

        void Execute(string command)
        {
            Run(() =>
            {
                FtpReply reply = _session.Execute(command);
                if (!reply.Success)
                    throw new FluentFTP.Exceptions.FtpCommandException(reply);
            });
        }

        /// <summary>Runs FluentFTP's work, turning a refusal of the server into an FtpException.</summary>
        T Run<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (FluentFTP.Exceptions.FtpException ex) when (ex is FluentFTP.Exceptions.FtpCommandException ||
                                                                ex is FluentFTP.Exceptions.FtpMissingObjectException)
            {
                throw new FtpException(_session.LastReply.Code + " " + _session.LastReply.Message, ex);
            }
        }

        void Run(Action action)
        {
            Run(() =>
            {
                action();
                return 0;
            });
        }

        void Log(FtpTraceLevel level, string message)
        {
            if (CommandResponse == null)
                return;

            if (message.StartsWith("Command:  "))
                CommandResponse(this, new CommandResponseEventArgs(message.Substring(10), null));
            else if (message.StartsWith("Response: "))
                CommandResponse(this, new CommandResponseEventArgs(null, message.Substring(10).Replace("\nResponse: ", "\n")));
        }

        void ValidateCertificate(BaseFtpClient control, FtpSslValidationEventArgs e)
        {
            // A certificate without problems, or the one accepted for this connection, is taken
            // without asking.
            if (e.PolicyErrors == SslPolicyErrors.None || e.Certificate.Equals(_acceptedCertificate))
            {
                e.Accept = true;
                return;
            }

            var args = new CertificateReceivedEventArgs(new X509Certificate2(e.Certificate), e.PolicyErrors, e.Chain);
            if (CertificateReceived != null)
                CertificateReceived(this, args);

            if (args.AddToTrustedRoot)
            {
                using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(args.ServerCertificate);
                }
            }

            e.Accept = args.Accept || args.AddToTrustedRoot;
            if (e.Accept)
                _acceptedCertificate = e.Certificate;
        }
    }

    /// <summary>
    /// FluentFTP's client with the login taken out of Connect, so that it comes at the user's
    /// prompt, and with CCC. It stands in a namespace: FluentFTP reads the type's full name.
    /// </summary>
    class Session : FtpClient
    {
        protected override void Authenticate()
        {
            // Connect reads the working directory after the login; a known one skips that PWD.
            Status.LastWorkingDir = "/";
        }

        public void Login(string userName, string password)
        {
            Authenticate(userName, password, null);
            Status.LastWorkingDir = null;
        }

        public string AbsolutePath(string path)
        {
            return GetAbsolutePath(path);
        }

        /// <summary>Goes on in plain text after the server's 200 reply to CCC.</summary>
        public void EndEncryption()
        {
            // The server ends its side of TLS with close_notify: reading up to it lets the
            // plain-text exchange follow.
            var buffer = new byte[256];
            while (m_stream.Read(buffer, 0, buffer.Length) > 0)
            {
            }

            m_stream.DeActivateEncryptionAsync().AsTask().Wait();
        }
    }
}
