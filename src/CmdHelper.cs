using System;
using System.Linq;

namespace Calmezo.Connector
{
    /// <summary>
    /// Command line arguments of the form <c>/name=value</c> and flags of the form <c>/name</c>.
    /// Names are compared case-insensitively.
    /// </summary>
    public static class CmdHelper
    {
        public static bool HasFlag(string name)
        {
            return GetOwnArgs().Any(arg => arg.InvariantlyEquals(name));
        }

        /// <summary>
        /// The value of <paramref name="name"/> in the process's own command line, or null.
        /// </summary>
        public static string GetValue(string name)
        {
            string prefix = name + "=";
            return GetOwnArgs()
                .Where(arg => arg.InvariantlyStartsWith(prefix))
                .Select(arg => arg.Substring(prefix.Length))
                .FirstOrDefault();
        }

        public static string[] ReplaceOrAddValue(string[] args, string name, string value)
        {
            string newArg = name + "=" + value;
            if (!args.Any(arg => IsValueOf(arg, name)))
            {
                return args.Concat(new[] { newArg }).ToArray();
            }
            return args.Select(arg => IsValueOf(arg, name) ? newArg : arg).ToArray();
        }

        public static string[] RemoveValue(string[] args, string name)
        {
            return args.Where(arg => !IsValueOf(arg, name)).ToArray();
        }

        /// <summary>
        /// Joins the arguments into one command line, quoting those that hold spaces or quotes.
        /// </summary>
        public static string ToString(string[] args)
        {
            return string.Join(" ", args.Select(Quote));
        }

        private static string Quote(string arg)
        {
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            {
                return arg;
            }
            return "\"" + arg.Replace("\"", "\\\"") + "\"";
        }

        private static bool IsValueOf(string arg, string name)
        {
            return arg.InvariantlyEquals(name) || arg.InvariantlyStartsWith(name + "=");
        }

        private static string[] GetOwnArgs()
        {
            return Environment.GetCommandLineArgs().Skip(1).ToArray();
        }
    }
}
