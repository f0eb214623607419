// Stand-in for the maker's FensatecTools library, which cannot be had: a small working
// replacement with only the members that PelreVel calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace FensatecTools
{
    public static class FensatecFileDirectory
    {
        private static readonly List<string> _deleteAtExit = new List<string>();

        /// <summary>
        /// The library's temp folder, with a trailing separator; created when missing.
        /// </summary>
        public static string GetGpg4oTempPath()
        {
            string path = Path.Combine(Path.GetTempPath(), "FensatecTools") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// A new unique file name in the temp folder; the file is not created.
        /// </summary>
        public static string GetGpgp4oTempFilename()
        {
            return GetGpg4oTempPath() + Guid.NewGuid().ToString("N") + ".tmp";
        }

        public static void WriteFile(string path, string contents, Encoding encoding)
        {
            File.WriteAllText(path, contents, encoding);
        }

        /// <summary>
        /// Deletes the file when this process ends.
        /// </summary>
        public static void DeleteOnReboot(string path)
        {
            lock (_deleteAtExit)
            {
                if (_deleteAtExit.Count == 0)
                    AppDomain.CurrentDomain.ProcessExit += (s, e) =>
                    {
                        foreach (string file in _deleteAtExit)
                            try { File.Delete(file); } catch { }
                    };
                _deleteAtExit.Add(path);
            }
        }
    }

    /// <summary>
    /// Reserves a temp file name; Dispose deletes the file if it was made.
    /// </summary>
    public class TempFileHelper : IDisposable
    {
        public string Filename { get; private set; }

        public TempFileHelper(string name)
        {
            Filename = Path.Combine(FensatecFileDirectory.GetGpg4oTempPath(), Guid.NewGuid().ToString("N") + "_" + name);
        }

        /// <summary>
        /// The 8.3 short name exists only on Windows: null here, so callers take Filename.
        /// </summary>
        public string GetShortName()
        {
            return null;
        }

        public void Dispose()
        {
            if (File.Exists(Filename))
                File.Delete(Filename);
        }
    }

    public static class FensatecRegistry
    {
        public static object GetCurUserKeyVal(string keyPath, string valueName)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath))
                return key == null ? null : key.GetValue(valueName);
        }
    }

    public static class FensatecLogger
    {
        public enum EFensatecLogType { Fatal = 1, Error = 2, Debug = 3, Info = 4, Version = 5 }

        private static readonly object _lock = new object();

        /// <summary>
        /// The log file, in the library's temp folder.
        /// </summary>
        public static string LogFile
        {
            get { return FensatecFileDirectory.GetGpg4oTempPath() + "FensatecTools.log"; }
        }

        /// <summary>
        /// Fits BrideBex's GnuPGWrapper.LoggingDelegate: 1 fatal, 2 error, 3 debug, 4 info.
        /// </summary>
        public static void LogString(string text, int logLevel)
        {
            LogString(text, (EFensatecLogType)logLevel);
        }

        public static void LogString(string text, EFensatecLogType type, bool showMessage = false, bool force = false)
        {
            lock (_lock)
                File.AppendAllText(LogFile, string.Format("{0:s} {1}: {2}{3}", DateTime.Now, type, text, Environment.NewLine));
        }

        public static void LogException(Exception ex, bool showMessage = false, bool force = false)
        {
            LogString(ex.ToString(), EFensatecLogType.Error, showMessage, force);
        }
    }
}
