using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace BrideBex
{
	#region Exception-Classes


	/// <summary>
	/// Basisclass for all GnuPG-Exceptions
	/// </summary>
	public class GnuPGException : Exception
	{
		/// <summary>
		/// Constructur
		/// </summary>
		public GnuPGException(string message)
			: base(message)
		{
		}
	}
	/// <summary>
	/// Repräsentiert GnuPG-Prozessfehler
	/// </summary>
	public class GnuPGCommandException : GnuPGException
	{
		/// <summary>
		/// Constructur
		/// </summary>
		public GnuPGCommandException(string message)
			: base(message)
		{
		}
	}


	#endregion Exception-Classes

	/// <summary>
	/// Each Execute call starts one gpg process and keeps it and its reader threads in fields. One
	/// instance must therefore not run two Executes at the same time.
	/// </summary>
	public class GnuPGWrapper : IDisposable
	{
		#region const
		/// <summary>
		/// The logLevel values passed to LoggingMethod; a lower value is more severe.
		/// </summary>
		private const int cLogLevelInfo = 4;
		private const int cLogLevelDebug = 3;
		private const int cLogLevelError = 2;
		private const int cLogLevelFatal = 1;
		#endregion
		/// <summary>
		/// Constructor
		/// </summary>
		public GnuPGWrapper()
		{
			OutputFile = null;
			// The wait per round in WaitForProcessExit. It also bounds the reader-thread joins.
			ProcessTimeOutMilliseconds = 15000;
			Command = Commands.SignAndEncrypt;
			Batch = true;
		}

		/// <summary>
		/// Destructor
		/// </summary>
		~GnuPGWrapper()
		{
			// Only deletes the status file, so it is also removed when the host never calls
			// Dispose.
			Dispose();
		}

		/// <summary>
		/// Delegate to use another logging routine than the embedded one.
		/// </summary>
		/// <param name="logLevel">1 = LogLevelFatal, 2 = LogLevelError, 3 = LogLevelDebug, 4 = LogLevelInfo</param>
		public delegate void LoggingDelegate(string debugString, int logLevel);

		#region Properties

		/// <summary>
		/// Message-Language of gnupg to use. Examples are: "de" or "en"
		/// </summary>
		[System.ComponentModel.DefaultValue("")]
		public static string GpgLanguage { private get; set; }

		/// <summary>
		/// Querys the last error-message
		/// </summary>
		public string LastError { get; private set; }

		/// <summary>
		/// Querys the last output
		/// </summary>
		public string Output { get; private set; }

		/// <summary>
		/// Returns last status-String (for testpurpose)
		/// </summary>
		public string LastStatusString
		{
			get
			{
				// Null when no status file is set or gpg has not written one.
				if (!File.Exists(StatusFile))
					return null;
				else
					return File.ReadAllText(StatusFile);
			}
		}

		/// <summary>
		/// If not null the wrapper fills the statusfile with gpg-info.
		/// </summary>
		public string StatusFile { private get; set; }

		/// <summary>
		/// Ruft den verwendeten Zeichensatz ab oder legt diesen fest. Der Zeichensatz wird bei Execute gesetzt.
		/// </summary>
		public string Charset { get; set; }

		/// <summary>
		/// Gibt das Kommando an, dass ausgeführt werden soll ab oder legt es fest
		/// </summary>
		[System.ComponentModel.DefaultValue(Commands.SignAndEncrypt)]
		public Commands Command { private get; set; }

		/// <summary>
		/// Ruft ab oder legt fest, ob die Ausgabe ASCII-codiert erfolgen soll
		/// </summary>
		public bool AsciiArmor { private get; set; }

		/// <summary>
		/// Die Empfänger
		/// </summary>
		public IEnumerable<string> Recipients { private get; set; }

		/// <summary>
		/// Der Absender (der Schlüssel, der der für die Signatur verwendet werden soll)
		/// </summary>
		public string Originator { private get; set; }

		/// <summary>
		/// Der Schlüssel(-id) mit dem  alle Nachrichten verschlüsselt werden sollen.
		/// </summary>
		public string EncryptTo { private get; set; }

		/// <summary>
		/// Ruft ab oder legt fest, ob GPG ohne Schlüssel-Trust die Verschlüsselung durchführen soll.
		/// </summary>
		public bool AllwaysTrust { private get; set; }

		/// <summary>
		/// Ruft ab oder legt fest, ob der Batchmode verwendet werden soll.
		/// </summary>
		public bool Batch { private get; set; }

		/// <summary>
		///  Ruft ab oder legt fest, ob Versions-Info umd Kommentar ignoriert werden soll.
		/// </summary>
		public bool HideGnuPGHeaders { private get; set; }

		/// <summary>
		/// Stellt den Dateinamen ein, der es außmacht, diesen bei Verschlüsselung zu setzen. (Optional)
		/// </summary>
		public string SetFileName { get; set; }

		/// <summary>
		/// Das Passwort des Absenders
		/// </summary>
		public string Passphrase
		{
			private get { return _passphrase; }
			set
			{
				_passphrase = value;
				// A non-empty passphrase selects fd 0 (stdin), where Execute writes it before any
				// data. An empty one drops --passphrase-fd. Setting PassphraseFileDescriptor
				// afterwards overrides this.
				if (!string.IsNullOrEmpty(_passphrase))
					PassphraseFileDescriptor = "0";
				else
					PassphraseFileDescriptor = null;
			}
		}

		/// <summary>
		/// Ruft ab oder legt fest, welches Verzeichnis benutzt werden soll. Darin befindet sich unter anderem
		/// auch die Konfigurationsdatei von GnuPG
		/// </summary>
		public string BinDirectory { private get; set; }

		public string GPGExecutable { private get; set; }

		/// <summary>
		/// file descriptor where gpg should read the passphrase
		/// </summary>
		public string PassphraseFileDescriptor { private get; set; }

		/// <summary>
		/// Keyserver for recieving keys
		/// </summary>
		public string KeyServer { private get; set; }

		/// <summary>
		/// Key-id or name for key operations
		/// </summary>
		public string KeyFilter { private get; set; }

		/// <summary>
		/// FileName for non-input decryption
		/// </summary>
		public string FileName { private get; set; }

		/// <summary>
		/// SecondFileName for non-input decryption of detached signature
		/// </summary>
		public string SecondFileName { private get; set; }

		/// <summary>
		/// Returns the exitcode of gpg-process
		/// 0       Programm ohne Fehler ausgeführt.
		/// 1       kann mit einigen operationen oder der Anzeige von Daten auftreten, bedeutet aber im allgemeinen nur,
		/// daß kein Fehler aufgetreten ist. Beim Verifizieren einer Signatur bedeutet dies, daß die Signatur
		/// ungültig ist.
		/// 2       Es ist ein Fehler in GnuPG aufgetreten.
		/// 4       Ein internes Problem ist aufgetreten.
		/// 8       GnuPG wurde mißbräuchlich aufgerufen.
		/// 12      Der Aufruf deutet darauf hin, daß noch nicht alle Programmfunktionen implementiert sind.
		/// 16      Die Ein- oder Ausgabedateien sind nicht vorhanden oder ungültig.
		/// 32      Die verwendete Zeichenkodierung ist ungültig.
		/// 64      Die Sprache, die in optionen.skel festgelegt ist, existiert nicht.
		/// 128     Ein ungültiger Parameter wurde verwendet.
		/// </summary>
		public int Exitcode { get; private set; }

		/// <summary>
		/// Gibt die Ausgabeausführlichkeit an
		/// </summary>
		[System.ComponentModel.DefaultValue(VerboseLevel.NoVerbose)]
		public VerboseLevel Verbose { private get; set; }

		/// <summary>
		/// Timeout-value for gpg-process
		/// </summary>
		[System.ComponentModel.DefaultValue(15000)]
		public int ProcessTimeOutMilliseconds { private get; set; }

		/// <summary>
		/// Text, welcher als Kommentar übernommen wird
		/// </summary>
		public string Comment { private get; set; }

		/// <summary>
		/// Name des Files in das Ausgegeben (Dateibasiert) werden soll
		/// </summary>
		public string OutputFile { private get; set; }

		public string HomeDir { private get; set; }

		/// <summary>
		/// Delegate zum Debuggging
		/// </summary>
        public LoggingDelegate LoggingMethod
		{
			// Falls back to a no-op, so logging never needs a null check.
			private get { return _loggingMethod ?? new LoggingDelegate(LoggingDummyMethod); }
			set { _loggingMethod = value; }
		}

		private static void LoggingDummyMethod(string s, int logLevel)
		{
			return;
		}

		#endregion


		#region IDisposable Members

		/// <summary>
		/// Deletes the statusfile
		/// </summary>
		public void Dispose()
		{
			// The last call's process and its output reader hold handles until they are disposed.
			_outputStream?.Dispose();
			_process?.Dispose();
			// Clearing StatusFile at the end makes a second call, e.g. from the finalizer, return
			// here.
			if (string.IsNullOrEmpty(StatusFile)) return;
			try
			{
				// try to delete a possibly existing status file
				if (File.Exists(StatusFile))
					File.Delete(StatusFile);
			}
			catch
			{
			}
			StatusFile = "";
		}

		#endregion

		#region Private Members

		/// <summary>
		/// Quotes one argument by the Windows command-line rules. Backslashes before a quote are
		/// doubled and the quote is escaped. Trailing backslashes are doubled so they don't escape
		/// the closing quote. Example: a\"b becomes "a\\\"b", C:\dir\ becomes "C:\dir\\", and null
		/// becomes "".
		/// </summary>
		private static string QuoteArgument(string value)
		{
			string escaped = Regex.Replace(value ?? string.Empty, @"(\\*)""", @"$1$1\""");
			escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
			return "\"" + escaped + "\"";
		}

		private string BuildArguments()
		{
			// --yes lets gpg answer its yes/no questions, such as overwriting an existing output
			// file, without prompting.
			StringBuilder genericArgs = new StringBuilder("--yes ", 255);
			StringBuilder commandArgs = new StringBuilder(30);
			bool cryptOperation = false;

			// wenn noch nicht probiert die homedir anzulegen, dann machen
			if (Command != Commands.Version && !string.IsNullOrEmpty(HomeDir))
			{
				// Creates the home directory if missing and throws if the path can't be created.
				// Version skips this.
				Directory.CreateDirectory(HomeDir);
				genericArgs.AppendFormat("--homedir {0} ", QuoteArgument(HomeDir));
			}

			// Statusdatei
			if (!string.IsNullOrEmpty(StatusFile))
				genericArgs.AppendFormat("--status-file {0} ", QuoteArgument(StatusFile));

			// Keyserver RECV_KEYS, SEND_KEYS, DELETE_KEYS
			if (!string.IsNullOrEmpty(KeyServer))
				genericArgs.AppendFormat("--keyserver {0} ", QuoteArgument(KeyServer));

			if (Batch)
				genericArgs.Append("--batch ");

			if (!string.IsNullOrEmpty(Charset))
				genericArgs.AppendFormat("--charset {0} ", QuoteArgument(Charset));

			if (AllwaysTrust)
				genericArgs.Append("--always-trust ");

			if (!string.IsNullOrEmpty(SetFileName))
				// GPG stellt intern auf ANSI um, d.h. alle Zeichen die nicht in ANSI vorkommen werden zerstört
				// Die Lösung ist das Dateinamen als Base64-Kodiert zu übertragen, allerdings muss GPG selbst auch
				// unter Windows als UTF 8 aufgerufen werden (--display-charset utf-8) dies ist aber momentan nicht
				// möglich solange der Prozess annonym erzeugt wird.
				genericArgs.AppendFormat("--utf8-strings --set-filename {0} ",
                    //1252 == default
					QuoteArgument(Encoding.Default.GetString(Encoding.UTF8.GetBytes(SetFileName))));

			if (Command == Commands.ListPublicKeys || Command == Commands.ListSecretKeys ||
				Command == Commands.ListSignatures || Command == Commands.SearchKeys)
				genericArgs.Append("--with-colons --fixed-list-mode ");
			else if (Command == Commands.EncryptFile || Command == Commands.SignFile ||
					 Command == Commands.SignAndEncryptFile)
				// With UTF-8 filenames will be broken
				genericArgs.Append("--no-utf8-strings ");

			if (AsciiArmor)
			{
				genericArgs.Append("--armor ");
				// Line breaks are removed so the comment fits on one armor header line. The
				// comment is only sent with AsciiArmor.
				if (!string.IsNullOrEmpty(Comment))
					genericArgs.AppendFormat("--comment {0} ", QuoteArgument(Comment.Replace("\r", "").Replace("\n", "")));
			}

			if (!string.IsNullOrWhiteSpace(Originator))
			{
				// SignKey selects the certifying key with -u; other commands use --default-key. A
				// whitespace-only Originator adds neither.
				string originatorParam = (Command == Commands.SignKey) ? "-u" : "--default-key";
				genericArgs.AppendFormat("{0} {1} ", originatorParam, QuoteArgument(Originator));
			}

			if (!string.IsNullOrWhiteSpace(OutputFile))
			{
				genericArgs.AppendFormat("--output {0} ", QuoteArgument(OutputFile));
			}

			// Any other value adds no verbosity option.
			switch (Verbose)
			{
				case VerboseLevel.NoVerbose:
					genericArgs.Append("--no-verbose ");
					break;
				case VerboseLevel.Verbose:
					genericArgs.Append("--verbose ");
					break;
				case VerboseLevel.VerboseVerbose:
					genericArgs.Append("--verbose --verbose ");
					break;
			}

			if (HideGnuPGHeaders)
			{
				genericArgs.Append("--no-emit-version --no-comments ");
			}

			switch (Command)
			{
				case Commands.Sign:
					commandArgs.Append("--clearsign ");
					break;
				case Commands.SignFile:
					commandArgs.Append("--detach-sign ");
					break;
				case Commands.Encrypt:
					commandArgs.Append("--encrypt ");
					cryptOperation = true;
					break;
				case Commands.EncryptFile:
					commandArgs.Append("--encrypt ");
					cryptOperation = true;
					break;
				case Commands.SignAndEncrypt:
					commandArgs.Append("--sign --encrypt ");
					cryptOperation = true;
					break;
				case Commands.SignAndEncryptFile:
					commandArgs.Append("--sign --encrypt ");
					cryptOperation = true;
					break;
				case Commands.Decrypt:
					commandArgs.Append("--decrypt ");
					break;
				case Commands.DecryptFile:
					commandArgs.Append("--decrypt ");
					break;
				case Commands.Verify:
					commandArgs.Append("--verify ");
					// For Verify, Originator holds the detached signature file, not a key. The
					// following '-' makes gpg read the signed data from stdin.
					if (!string.IsNullOrEmpty(Originator))
					{
						// wir übergeben hier das ansonsten STDIN-File
						commandArgs.AppendFormat("{0} - ", QuoteArgument(Originator));
					}
					break;
				case Commands.VerifyFile:
					commandArgs.AppendFormat("--verify ");
					if (!string.IsNullOrEmpty(FileName))
						commandArgs.AppendFormat("{0} ", QuoteArgument(FileName));
					if (!string.IsNullOrEmpty(SecondFileName))
						commandArgs.AppendFormat("{0} ", QuoteArgument(SecondFileName));
					break;
				case Commands.GenerateKey:
					genericArgs.Append("--no-options --no-default-keyring ");
					commandArgs.Append("--gen-key ");
					break;
				case Commands.ExportPublicKey:
					commandArgs.Append("--export ");
					if (!string.IsNullOrEmpty(KeyFilter))
						commandArgs.AppendFormat("{0} ", QuoteArgument(KeyFilter));
					break;
				case Commands.ExportSecretKey:
					commandArgs.Append("--export-secret-keys ");
					if (!string.IsNullOrEmpty(KeyFilter))
						commandArgs.AppendFormat("{0} ", QuoteArgument(KeyFilter));
					break;
				case Commands.ImportKeyFile:
					commandArgs.AppendFormat("--import ");
					if (!string.IsNullOrEmpty(FileName))
						commandArgs.AppendFormat("{0} ", QuoteArgument(FileName));
					if (!string.IsNullOrEmpty(SecondFileName))
						commandArgs.AppendFormat("{0} ", QuoteArgument(SecondFileName));
					break;
				// For this and the later key-specific commands, KeyFilter is always emitted. A
				// null or empty filter becomes the empty operand "" instead of being left out.
				case Commands.DeleteKey:
					commandArgs.AppendFormat("--delete-secret-and-public-key {0} ", QuoteArgument(KeyFilter));
					break;
				case Commands.ListPackets:
					commandArgs.Append("--list-packets ");
					break;
				case Commands.ListPacketsOnly:
					genericArgs.Append("--list-only ");
					commandArgs.Append("--list-packets ");
					break;
				case Commands.ListPublicKeys:
					genericArgs.Append("--fingerprint ");
					commandArgs.Append("--list-public-keys ");
					if (!string.IsNullOrEmpty(KeyFilter))
						commandArgs.AppendFormat("{0} ", QuoteArgument(KeyFilter));
					break;
				case Commands.ListSecretKeys:
					genericArgs.Append("--fingerprint ");
					commandArgs.Append("--list-secret-keys ");
					if (!string.IsNullOrEmpty(KeyFilter))
						commandArgs.AppendFormat("{0} ", QuoteArgument(KeyFilter));
					break;
				case Commands.ListSignatures:
					genericArgs.Append("--fingerprint ");
					commandArgs.Append("--list-sigs ");
					if (!string.IsNullOrEmpty(KeyFilter))
						commandArgs.AppendFormat("{0} ", QuoteArgument(KeyFilter));
					break;
				case Commands.Version:
					commandArgs.Append("--version ");
					break;
				case Commands.SignKey:
					// With --command-fd 0, gpg reads its interactive answers from stdin after the
					// passphrase line. The caller supplies them as inputStrings after index 0.
					genericArgs.Append("--command-fd 0 --ask-cert-level ");
					commandArgs.AppendFormat("--sign-key {0} ", QuoteArgument(KeyFilter));
					break;
				case Commands.LocalSignKey:
					genericArgs.Append("--command-fd 0 --ask-cert-level ");
					commandArgs.AppendFormat("--lsign-key {0} ", QuoteArgument(KeyFilter));
					break;
				case Commands.TrustKey:
					genericArgs.Append("--command-fd 0 ");
					commandArgs.AppendFormat("--edit-key {0} trust ", QuoteArgument(KeyFilter));
					break;
				case Commands.EnableKey:
					commandArgs.AppendFormat("--edit-key {0} enable ", QuoteArgument(KeyFilter));
					break;
				case Commands.DisableKey:
					commandArgs.AppendFormat("--edit-key {0} disable ", QuoteArgument(KeyFilter));
					break;
				case Commands.ChangePassphrase:
					genericArgs.Append("--command-fd 0 ");
					commandArgs.AppendFormat("--edit-key {0} passwd ", QuoteArgument(KeyFilter));
					break;
				case Commands.SetExpireDate:
					genericArgs.Append("--command-fd 0 ");
					commandArgs.AppendFormat("--edit-key {0} expire", QuoteArgument(KeyFilter));
					break;
				case Commands.SearchKeys:
					genericArgs.Append("--command-fd 0 ");
					commandArgs.AppendFormat("--search-keys {0} ", QuoteArgument(KeyFilter));
					break;
				case Commands.ReceiveKeys:
					commandArgs.AppendFormat("--recv-keys {0} ", QuoteArgument(KeyFilter));
					break;
				case Commands.SendKeys:
					commandArgs.AppendFormat("--send-keys {0} ", QuoteArgument(KeyFilter));
					break;
				case Commands.CreateRevocationCertificate:
					genericArgs.Append("--command-fd 0 ");
					commandArgs.AppendFormat("--gen-revoke {0} ", QuoteArgument(KeyFilter));
					break;
				case Commands.ImportOwnertrust:
					commandArgs.Append("--import-ownertrust ");
					break;
				case Commands.ExportOwnertrust:
					commandArgs.Append("--export-ownertrust ");
					break;
				case Commands.ImportRevocationCertificate:
					commandArgs.Append("--import ");
					break;
				case Commands.ListConfig:
					genericArgs.Append("--with-colons ");
					commandArgs.Append("--list-config ");
					break;
				default:
					throw new GnuPGException("This command isn't implemented");
			}

			// MoveNext on a fresh enumerator tests for at least one item without counting.
			// Recipients is enumerated again below, so it must yield the same items on both
			// passes.
			if (Recipients != null && Recipients.GetEnumerator().MoveNext())
			{
				// EncryptTo is only added when there is at least one recipient.
				if (!string.IsNullOrEmpty(EncryptTo))
					genericArgs.AppendFormat("--encrypt-to {0} ", QuoteArgument(EncryptTo));

				foreach (string recipient in Recipients)
					genericArgs.AppendFormat("--recipient {0} ", QuoteArgument(recipient));
			}
			else if (cryptOperation)
				throw new GnuPGException("Cannot encrypt with empty Recipients");

			// The value is "0" whenever Passphrase is non-empty, matching the first line Execute
			// writes to stdin.
			if (!string.IsNullOrEmpty(PassphraseFileDescriptor))
				genericArgs.AppendFormat("--passphrase-fd {0} ", QuoteArgument(PassphraseFileDescriptor));

			// Trim drops the trailing space each fragment adds. Example with default settings and
			// Sign: "--yes --batch --no-verbose --clearsign".
			return genericArgs.ToString().Trim() + " " + commandArgs.ToString().Trim();
		}

		// EX: o wird von gnupg als ANSI kodiert ausgegeben, wenngleich --utf8-strings angegeben wird.
		// Auch sind bei der Ausgabe von Usernamen die korrekten UTF-8 Kodierungssequenzen (z.B. \xd6 für Ö) 
		// vorhanden (eigenes Kodierungsproblem von GnuPG). Generell sollte man also sicherstellen dass der Input in ANSI ist.
		//
		// Es empfielt sich also entweder in ANSI ein- und auszugeben, oder aber den Dateinamen in Base64 anzugeben
		// oder alternativ Dateien und Usernamen in der ANSI-Codepage-Kodierung zu übergeben. Dann sind auch die Ossgaben
		// GnuPG's korrekt ANSI-kodiert
		private Encoding GetEncodingAndSetCharset(int codepage)
		{
			// Code page 0 means the ANSI code page and clears Charset, so no --charset is sent.
			// Any other code page sets Charset to its web name, e.g. 65001 gives "utf-8". An
			// unknown code page throws.
			Encoding usedEnc = Encoding.Default; // ANSI Codepage

            if (codepage == 0)
            {
                Charset = string.Empty;
                // Mono's default encoding is UTF-8 with a byte order mark, which the answer lines
                // would carry into gpg's stdin.
                return usedEnc.CodePage == Encoding.UTF8.CodePage ? new UTF8Encoding(false, false) : usedEnc;
            }
            if (codepage == Encoding.UTF8.CodePage) // UTF-8
			{
				// kein BOM, da GnuPG bei Verschlüsselung beim entschlüsseln entfernt
				usedEnc = new UTF8Encoding(false, false);
			}
			else
			{
				usedEnc = Encoding.GetEncoding(codepage);
			}
			Charset = usedEnc.WebName;
			return usedEnc;
		}

		/// <summary>
		/// Diese Methode führt die GPG-Operation tatsächlich aus.
		/// </summary>
		/// <param name="outputString">Nachricht von GPG im Erfolgsfalle</param>
		/// <param name="codepage">Codepage of inputStrings and desired codepage of output</param>
		/// <param name="inputStrings">(Datei-)Operationen verwenden inputfileOrString nicht</param>
		public void Execute(out string outputString, int codepage=0, params string[] inputStrings)
		{
			byte[] fileData = { };
            if (inputStrings.Length > 0)
            {
                if (inputStrings[0] == null)
                    inputStrings[0] = string.Empty;
				// if string is a file: process file without --utf8...
				// else NET is doing something wrong when piping utf8-byte[] into stream
                if (File.Exists(inputStrings[0]))
                {
                    fileData = File.ReadAllBytes(inputStrings[0]);
                }
				else
				{
					Encoding encToUse = GetEncodingAndSetCharset(codepage);
					fileData = encToUse.GetBytes(inputStrings[0]);
				}
			}
			// The whole array is passed on; the byte overload writes only indices 1 and up as
			// lines.
			Execute(out outputString, fileData, codepage, inputStrings);
		}

		/// <summary>
		/// Diese Methode führt die GPG-Operation tatsächlich aus.
		/// </summary>
		/// <param name="outputString">Nachricht von GPG im Erfolgsfalle</param>
		/// <param name="codepage">Codepage of inputStrings desired codepage of output</param>
		/// <param name="inputStrings">(Datei-)Operationen verwenden inputfileOrString nicht</param>
		public void Execute(out string outputString, byte[] fileContent, int codepage=0, params string[] inputStrings)
		{
			// Path.Combine throws if BinDirectory or GPGExecutable is null.
			string execPath = Path.Combine(BinDirectory, GPGExecutable);
			FileInfo gpgInfo = new FileInfo(execPath);
			if (!gpgInfo.Exists)
				throw new GnuPGException("GPGExecutable not found!");

			string arguments = BuildArguments();
			LoggingMethod(@"Prozesscall: " + execPath + " " + arguments, cLogLevelDebug);

			// A process of an earlier call is let go before the next one starts.
			_process?.Dispose();
			_process = new Process
			               {
			                   StartInfo =
			                       {
			                           Arguments = arguments,
			                           FileName = execPath,
			                           WorkingDirectory = BinDirectory,
			                           CreateNoWindow = true,
			                           UseShellExecute = false,
			                           RedirectStandardInput = true,
			                           RedirectStandardOutput = true,
			                           RedirectStandardError = true
			                       }
			               };

			// gpg takes its message language from this variable. An existing entry is removed
			// first because Add throws on a duplicate key.
			if (_process.StartInfo.EnvironmentVariables.ContainsKey("lang"))
				_process.StartInfo.EnvironmentVariables.Remove("lang");
			_process.StartInfo.EnvironmentVariables.Add("lang", GpgLanguage);

			Encoding usedEnc = GetEncodingAndSetCharset(codepage);
			// stdout and stderr are decoded with the input's code page, so text comes back in the
			// caller's code page.
			_process.StartInfo.StandardOutputEncoding = usedEnc;
			_process.StartInfo.StandardErrorEncoding = usedEnc;

			// Prozess starten
			_process.Start();

			Output = string.Empty;
			LastError = string.Empty;
			// StandardOut lesen
			_outputStream = new StreamReader(_process.StandardOutput.BaseStream, usedEnc);
			// Both pipes are drained on their own threads, started before anything is written to
			// stdin. Otherwise gpg could block on a full stdout or stderr pipe while this thread
			// blocks writing stdin.
			_outputThread = new Thread(ReadStandardOutput);
			// StandardError lesen
			_errorThread = new Thread(ReadStandardError);
			// Threads starten
			_outputThread.Start();
			_errorThread.Start();

			// The passphrase must be the first stdin line, because --passphrase-fd 0 makes gpg
			// read it from there. CreateRevocationCertificate is the exception and gets it after
			// its answer lines.
			if (!string.IsNullOrEmpty(Passphrase) && Command != Commands.CreateRevocationCertificate)
			{
				_process.StandardInput.WriteLine(Passphrase);
				_process.StandardInput.Flush();
			}

			// byte data first..
			if (fileContent.Length > 0)
			{
				CopyDataToStream(fileContent, _process.StandardInput.BaseStream);
			}

            // only if string data was given and wrapping byte data first
            if (inputStrings.Length > 1)
			{
				// Disposing the writer closes stdin, which tells gpg the input has ended. Without
				// that, gpg would keep waiting for data until the timeout.
				using (StreamWriter sw = new StreamWriter(_process.StandardInput.BaseStream, usedEnc))
				{
					// copy my autoflush to the prodess
					sw.AutoFlush = _process.StandardInput.AutoFlush;
					// copy my newline-character(s) to the process
					sw.NewLine = _process.StandardInput.NewLine;
                    for (int i = 1; i < inputStrings.Length; i++ )
                    {
                        // Null or empty extra strings are skipped, so they cannot send a blank
                        // answer line.
                        if (!string.IsNullOrEmpty(inputStrings[i]))
                        {
                            sw.WriteLine(inputStrings[i]);
                            sw.Flush();
                        }
                    }
					if (Command == Commands.CreateRevocationCertificate)
					{
						sw.WriteLine(Passphrase);
						sw.Flush();
					}

					sw.Close();
				}
			}
			else
			{
				// Closing stdin signals end of input even when no extra strings follow.
				_process.StandardInput.Close();
			}

			Exitcode = WaitForProcessExit(Command == Commands.SearchKeys);
			outputString = string.Empty;
			// On success Output is returned. For SendKeys and Verify gpg writes its report to
			// stderr, so stderr text is used when stdout is empty.
			if (Exitcode == 0)
			{
				LoggingMethod("Exit-Code des Prozesses: " + Exitcode, cLogLevelDebug);
				outputString = Output;
				if (Command == Commands.SendKeys && string.IsNullOrEmpty(outputString))
				{
					if (!string.IsNullOrEmpty(LastError))
						outputString = LastError;
				}
				if (Command == Commands.Verify && string.IsNullOrEmpty(outputString))
				{
					if (!string.IsNullOrEmpty(LastError))
						outputString = LastError; // more information than success?
				}
				return;
			}

			// On failure outputString stays empty and the error text is thrown, with one trailing
			// CRLF removed.
			if (string.IsNullOrEmpty(LastError))
				LastError = "Unknown GnuPG-Error with exitcode " + Exitcode;

			if (LastError.EndsWith("\r\n"))
				LastError = LastError.Substring(0, LastError.Length - 2);

			LoggingMethod("Exit-Code des Prozesses: " + Exitcode + @" / " + LastError, cLogLevelDebug);

			throw new GnuPGCommandException(LastError);
		}

		/// <summary>
		/// This lock is static, so every wrapper instance serializes its reader assignments on the
		/// same lock.
		/// </summary>
		static object _lockObject = new object();

		private void CopyDataToStream(byte[] data, Stream output)
		{
			MemoryStream inputFileStream = new MemoryStream(data);

			// Data goes in 4096-byte chunks, e.g. 10000 bytes are written as 4096, 4096 and 1808.
			byte[] buffer = new byte[4096];

			int bytesRead;
			while ((bytesRead = inputFileStream.Read(buffer, 0, buffer.Length)) != 0)
			{
				output.Write(buffer, 0, bytesRead);
			}
			// IMPORTANT! load the last buffer into the process
			output.Flush();
		}

		private void ReadStandardOutput()
		{
			try
			{
				// Runs on _outputThread. An abort carrying a reason (the timeout) stores that
				// reason as Output. An abort without one leaves Output as Execute reset it, empty.
				string outString = _outputStream.ReadToEnd();
                lock (_lockObject)
                {
                    Output = outString;
                }
			}
			catch (ThreadAbortException tae)
			{
				if (tae.ExceptionState != null)
					Output = "GnuPG-Error: " + tae.ExceptionState;
			}
			catch
			{
				Output = "GnuPG-Error: FATAL_ERROR";
			}
		}

		private void ReadStandardError()
		{
			try
			{
				string strError = _process.StandardError.ReadToEnd();
                lock (_lockObject)
                {
                    LastError = strError;
                }
			}
			catch (ThreadAbortException tae)
			{
				if (tae.ExceptionState != null)
					LastError = "GnuPG-Error: " + tae.ExceptionState;
			}
			catch
			{
				LastError = "GnuPG-Error: FATAL_ERROR";
			}
		}

		/// <summary>
		/// Wartet auf die Beendigung des Prozesses.
		/// </summary>
		private int WaitForProcessExit(bool SuppressTimeoutMsgBox = false)
		{
			// Waits in rounds of ProcessTimeOutMilliseconds. While any process whose name contains
			// "pinentry" runs, it keeps waiting, possibly without end. Otherwise, unless the user
			// chooses to wait, the process is killed, both reader threads are aborted with reason
			// "Timeout", and LastError holds the timeout text.
			bool waiting = true;

			while (waiting)
			{
				bool exited = _process.WaitForExit(ProcessTimeOutMilliseconds);
				if (exited)
				{
					waiting = false;

					// exit-event wird beim GPG-schließen nicht immer gesendet..
					if (!_outputThread.Join(ProcessTimeOutMilliseconds))
						_outputThread.Abort();
					// After exit, each reader gets a bounded time to reach end of stream. The
					// stderr reader gets half, so the 15000 ms default gives 15 s and 7.5 s.
					if (!_errorThread.Join(ProcessTimeOutMilliseconds / 2))
						_errorThread.Abort();
				}
				else
				{
					// prüfen ob es ein Passworteingabedialog ist
					Process[] processes = Process.GetProcesses();
					bool pinentryExists = false;
					foreach (Process process in processes)
					{
                        // This scans every process on the machine, not just gpg's children, so any
                        // running pinentry postpones the timeout.
                        if (process == null || process.ProcessName == null) continue;
					    string pn = process.ProcessName ?? string.Empty;
					    pn = pn.ToLowerInvariant();
                        // ReSharper disable once InvertIf
						if (pn.Contains("pinentry"))
						{
							pinentryExists = true;
							break;
						}
					}

					if (!pinentryExists)
					{
						// The user is asked whether to abort the process: Yes kills it, No waits another
						// round. A search is not asked and is aborted.
						DialogResult result = DialogResult.Yes;
						if (!SuppressTimeoutMsgBox)
							result = MessageBox.Show(Properties.Resources.STR_PROCCESSTIMEOUT, Properties.Resources.STR_ERROR,
							                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
						if (result == DialogResult.Yes)
						{
							_process.Kill();
							// ExitCode can only be read once the killed process has ended, and the
							// timeout is reported once its readers no longer write their results.
							_process.WaitForExit();
							// Threads abschießen
							if (_outputThread.IsAlive)
								_outputThread.Abort("Timeout");
							if (_errorThread.IsAlive)
								_errorThread.Abort("Timeout");
							_outputThread.Join(ProcessTimeOutMilliseconds);
							_errorThread.Join(ProcessTimeOutMilliseconds);
							Output = string.Empty;
							LastError = "Timed out after " + ProcessTimeOutMilliseconds.ToString(CultureInfo.InvariantCulture) + " milliseconds";
							LoggingMethod(LastError, cLogLevelError);
							waiting = false;
						}
					}
				}
			}

			return _process.ExitCode;
		}

		// private _LocalVar
		private Process _process;
		private StreamReader _outputStream;
	    private string _passphrase;
		private LoggingDelegate _loggingMethod;
		private Thread _outputThread;
		private Thread _errorThread;

		#endregion Private Members
	}
}
