// Replacement for the Atp FTP component (namespace Atp.IO), built on FluentFTP: only the members
// that the console client uses.
using System;
using System.Text.RegularExpressions;

namespace Atp.IO
{
    public enum RemoteFileSystemState
    {
        Disconnected,
        Connected
    }

    public enum TransferState
    {
        Transfering,
        TransferComplete
    }

    public class FileSystemProgressEventArgs : EventArgs
    {
        internal FileSystemProgressEventArgs(TransferState state, double percentage)
        {
            State = state;
            Percentage = percentage;
        }

        public TransferState State { get; }

        /// <summary>From 0 to 100.</summary>
        public double Percentage { get; }
    }

    /// <summary>
    /// Splits remote paths at their last '/'. Example: "/www/a.txt" gives "/www" and "a.txt";
    /// "a.txt" gives "" (the current directory) and "a.txt".
    /// </summary>
    public static class FileSystemPath
    {
        public static string GetRemoteDirectoryName(string path)
        {
            int slash = path.LastIndexOf('/');
            // "/a.txt" stands in the root directory, "/".
            return slash < 0 ? "" : path.Substring(0, Math.Max(slash, 1));
        }

        public static string GetRemoteFileName(string path)
        {
            return path.Substring(path.LastIndexOf('/') + 1);
        }
    }

    /// <summary>
    /// Matches names against a mask with * and ?, without regard to case; "*.*" matches every
    /// name, with or without a dot.
    /// </summary>
    public class NameSearchCondition
    {
        readonly Regex _regex;

        public NameSearchCondition(string mask)
        {
            string pattern = mask == "*.*"
                                 ? ".*"
                                 : Regex.Escape(mask).Replace(@"\*", ".*").Replace(@"\?", ".");
            _regex = new Regex("^" + pattern + "$", RegexOptions.IgnoreCase);
        }

        internal bool IsMatch(string name)
        {
            return _regex.IsMatch(name);
        }
    }
}
