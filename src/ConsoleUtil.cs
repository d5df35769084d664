using System;
using System.Collections.Generic;
using System.Text;

namespace FtpSamples
{
    /// <summary>
    /// Console helpers of the client: coloured output and the splitting of a command line into
    /// words.
    /// </summary>
    static class ConsoleUtil
    {
        public static void WriteError(string message)
        {
            WriteLine(ConsoleColor.Red, message);
        }

        public static void WriteInfo(string format, params object[] args)
        {
            WriteLine(ConsoleColor.Yellow, args.Length == 0 ? format : string.Format(format, args));
        }

        public static void WriteLine(ConsoleColor color, string text)
        {
            Console.ForegroundColor = color;
            Console.WriteLine(text);
            Console.ResetColor();
        }

        /// <summary>
        /// Splits a line into words at spaces and tabs; a "double-quoted" run is one word without
        /// its quotes. A blank line gives one empty string, and no other word is empty.
        /// Example: get "my file.txt" gives get and my file.txt.
        /// </summary>
        public static string[] ParseParams(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            bool quoted = false;

            foreach (char c in line)
            {
                if (c == '"')
                    quoted = !quoted;
                else if (!quoted && (c == ' ' || c == '\t'))
                {
                    if (word.Length > 0)
                        words.Add(word.ToString());
                    word.Clear();
                }
                else
                    word.Append(c);
            }

            if (word.Length > 0 || words.Count == 0)
                words.Add(word.ToString());

            return words.ToArray();
        }
    }
}
