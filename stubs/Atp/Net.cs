// Replacement for the Atp FTP component (namespace Atp.Net), built on FluentFTP: the types that
// the console client uses beside the Ftp class, with only their used members.
using System;
using System.Collections.Generic;
using FluentFTP;

namespace Atp.Net
{
    public enum FtpTransferType
    {
        Ascii,
        Binary
    }

    public enum FtpExceptionStatus
    {
        ProtocolError,
        TransferCanceled,
        ServerBusy
    }

    /// <summary>What a failed FTP command throws, with the server's reply as its message.</summary>
    public class FtpException : Exception
    {
        internal FtpException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public FtpExceptionStatus Status { get; } = FtpExceptionStatus.ProtocolError;
    }

    public class CommandResponseEventArgs : EventArgs
    {
        internal CommandResponseEventArgs(string command, string response)
        {
            Command = command;
            Response = response;
        }

        /// <summary>The command sent, or null for a reply.</summary>
        public string Command { get; }

        /// <summary>The reply received, or null for a command.</summary>
        public string Response { get; }
    }

    /// <summary>
    /// The mode of a file with one hexadecimal digit per octal digit: 0x644 is rw-r--r--.
    /// </summary>
    [Flags]
    public enum FtpFilePermissions
    {
    }

    public class FtpFileInfo
    {
        internal FtpFileInfo(FtpListItem item)
        {
            Name = item.Name;
            Length = Math.Max(item.Size, 0);
            LastWriteTime = item.Modified;
            IsDirectory = item.Type == FtpObjectType.Directory;
            IsSymlink = item.Type == FtpObjectType.Link;
            SymlinkPath = item.LinkTarget;

            // FluentFTP leaves RawPermissions empty where the listing gives none.
            FilePermissions = string.IsNullOrEmpty(item.RawPermissions) ? null : item.RawPermissions;
            FilePermissionsEnum = (FtpFilePermissions)Convert.ToInt32(item.Chmod.ToString(), 16);
        }

        public string Name { get; }
        public long Length { get; }
        public DateTime LastWriteTime { get; }
        public bool IsDirectory { get; }
        public bool IsSymlink { get; }
        public string SymlinkPath { get; }

        /// <summary>The mode as ten characters, such as "-rw-r--r--"; null where the server gives none.</summary>
        public string FilePermissions { get; }

        public FtpFilePermissions FilePermissionsEnum { get; }
    }

    public class FtpFileInfoCollection : List<FtpFileInfo>
    {
    }
}
