using System;
using System.Diagnostics;
using System.IO;
using PelreVel;

namespace Security.Tests
{
    /// <summary>
    /// A throwaway gpg home directory that GnuPG.ConfigDataCallBack points at, with Debian's gpg.
    /// </summary>
    public sealed class GpgHome : IDisposable
    {
        public string Dir { get; }
        public string Passphrase { get; set; }
        public string DefaultKey { get; set; }
        public string BinDirectory { get; set; } = "/usr/bin";

        /// <param name="cachePassphrases">false makes the agent ask for every passphrase, so a wrong one is seen.</param>
        public GpgHome(bool cachePassphrases = false)
        {
            Dir = Path.Combine(Path.GetTempPath(), "gh" + Guid.NewGuid().ToString("N").Substring(0, 10));
            Directory.CreateDirectory(Dir);
            Process.Start("chmod", "700 " + Dir).WaitForExit();
            // gpg 2.2 takes passphrases from --passphrase-fd only with loopback pinentry, and
            // answers from --command-fd without a terminal only with no-tty.
            File.WriteAllText(Path.Combine(Dir, "gpg.conf"), "pinentry-mode loopback\nno-tty\n");
            File.WriteAllText(Path.Combine(Dir, "gpg-agent.conf"), "allow-loopback-pinentry\n" + (cachePassphrases ? "" : "default-cache-ttl 0\nmax-cache-ttl 0\n"));
            GnuPG.ConfigDataCallBack = (ref GnuPG.GnuPGWrapperConfig c) =>
            {
                c.BinDirectory = BinDirectory;
                c.GpgExecutable = "gpg";
                c.GpgHomeDir = Dir;
                c.GpgTimeout = 60000;
                c.Passphrase = Passphrase;
                c.DefaultKey = DefaultKey;
                c.EncryptToMyself = true;
                c.AlwaysTrustKeys = true;
                return true;
            };
            GnuPGKeyList.SetKeyListsAsDirty();
        }

        /// <summary>
        /// Runs gpg itself on this home, for setting up and checking what the library did.
        /// </summary>
        public string Gpg(string args, string stdin = null)
        {
            return Run(args, stdin, false);
        }

        /// <summary>
        /// Runs gpg and returns what it writes to stderr.
        /// </summary>
        public string GpgStatus(string args, string stdin = null)
        {
            return Run(args, stdin, true);
        }

        private string Run(string args, string stdin, bool stderr)
        {
            var psi = new ProcessStartInfo("gpg", "--homedir " + Dir + " --batch --yes " + args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true
            };
            using (var p = Process.Start(psi))
            {
                if (stdin != null) p.StandardInput.Write(stdin);
                p.StandardInput.Close();
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception("gpg " + args + ": " + err.Result);
                return stderr ? err.Result : output;
            }
        }

        /// <summary>
        /// Makes a key pair without passphrase; returns its fingerprint.
        /// </summary>
        public string MakeKey(string uid, string algo = "rsa2048", string passphrase = "", string usage = "sign,encr")
        {
            Gpg("--passphrase \"" + passphrase + "\" --quick-gen-key \"" + uid + "\" " + algo + " " + usage + " 0");
            return Fingerprint(uid);
        }

        public string Fingerprint(string uid)
        {
            foreach (string line in Gpg("--with-colons --list-keys \"" + uid + "\"").Split('\n'))
                if (line.StartsWith("fpr:")) return line.Split(':')[9];
            return null;
        }

        public void Dispose()
        {
            try { Process.Start("gpgconf", "--homedir " + Dir + " --kill all")?.WaitForExit(); } catch { }
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
