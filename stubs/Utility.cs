// Stand-in for the platform's utility libraries (BrariVan.Utility.*): filters, system helpers,
// logging to standard error and component passwords.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace BrariVan.Utility.Filter
{
    /// <summary>
    /// The conditions of a dashboard filter: each a field and the value it must equal.
    /// </summary>
    public class Filter : List<KeyValuePair<string, string>>
    {
        public void Add(string field, string value)
        {
            Add(new KeyValuePair<string, string>(field, value));
        }
    }
}

namespace BrariVan.Utility.Common
{
    public static class SystemUtility
    {
        public static int CurrentThreadId
        {
            get { return Environment.CurrentManagedThreadId; }
        }

        public static string GetAssemblyVersionAsString(object instance)
        {
            return instance.GetType().Assembly.GetName().Version.ToString();
        }
    }

    public static class StringExtensions
    {
        public static bool IsNotEmptyOrNullString(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }
    }
}

namespace BrariVan.Utility.Common.Logging
{
    /// <summary>
    /// Writes errors, warnings and information to standard error; debug and trace lines are dropped.
    /// </summary>
    public static class Log
    {
        public static void Error(Exception exception)
        {
            Write("ERROR", exception.ToString());
        }

        public static void Warn(string category, string message)
        {
            Write("WARN", category + ": " + message);
        }

        public static void Info(string format, params object[] args)
        {
            Write("INFO", string.Format(format, args));
        }

        public static void InfoForce(string category, string message)
        {
            Write("INFO", category + ": " + message);
        }

        public static void Debug(string category, string message)
        {
        }

        public static Stopwatch TraceIn(string category)
        {
            return Stopwatch.StartNew();
        }

        public static void TraceOut(string category, Stopwatch stopwatch)
        {
            stopwatch.Stop();
        }

        private static void Write(string level, string message)
        {
            Console.Error.WriteLine("{0:u} {1} {2}", DateTime.UtcNow, level, message);
        }
    }
}

namespace BrariVan.Utility.Encryption
{
    public static class ComponentEncryption
    {
        /// <summary>
        /// Derives a component's password from its name (a SHA-256 hash).
        /// </summary>
        public static string CreateComponentPassword(string name)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name)));
        }
    }
}
