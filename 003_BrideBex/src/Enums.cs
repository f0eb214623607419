namespace BrideBex
{
	/// <summary>
	/// Die auszuführenden Befehle
	/// </summary>
	public enum Commands
	{
		/// <summary>
		/// Each member's value is its position, so insert new commands only at the end if values
		/// are stored or compared as integers.
		/// </summary>
		Sign, // parameter: -u, submitted data: text to sign; resulting data: signed text
		Encrypt, // parameter: -r, -u, submitted data: text to encrypt; resulting data: encrypted text
		SignAndEncrypt, // parameter: -r, -u, submitted data: text ts encrypt and sign; resulting data: signed and encrypted text
		Decrypt, // parameter: -u, submitted data: text to decrypt; resulting data: decrypted text
		/// <summary>
		/// Originator holds the detached signature file path, and the signed data is read from
		/// stdin.
		/// </summary>
		Verify, // parameter: [-u], submitted data: signed text, [additional data if sig is detached], resulting data: info about sig
		ListPublicKeys, // parameter: [-u], submitted data: fingerprints to check, resulting data: found key info
		ListSecretKeys, // parameter: [-u], submitted data: fingerprints to check, resulting data: found key info
		GenerateKey, // parameter: Keyparameter, submitted data: none, resulting data: newly generated key
		SignAndEncryptFile, // parameter: [-r, -o], submitted data: file to sign and encrypt; resulting data: sig and crypt file
		EncryptFile, // parameter: -r, [-o], submitted data: file to encrypt; resulting data: encrypted file
		SignFile, // parameter: [-u, -o], submitted data: file to sign; resulting data: detached sig file for signed file
		DecryptFile, // parameter: [-o], submitted data: file to decrypt; resulting data: decrypted file
		ImportKeyFile, // parameter: -u, submitted data: file containing key to import; resulting data: import result
		ExportPublicKey, // parameter: -u, submitted data: none; resulting data: key in ascii armoured file
		/// <summary>
		/// FileName and SecondFileName are passed as operands in that order.
		/// </summary>
		VerifyFile, // parameter: [-u], submitted data: filename of signed file, resulting data: info about signatures
        DeleteKey, // parameter: -u, [-r], submitted data: none, resulting data: delete result
	    SignKey, // Schlüssel signieren
	    LocalSignKey, // Schlüssel lokal signieren
		ListPackets, //holt Informationen über alle Public-Keys Verschlüsselunsgalgos, etc.
		ListPacketsOnly, // wie list-packets jedoch wird kein Key angefordert
		/// <summary>
		/// Runs --edit-key KeyFilter trust, and gpg reads its answers from stdin. Callers pass them
		/// as inputStrings after index 0.
		/// </summary>
		TrustKey,
		ListSignatures, // --list-sigs
		Version, // --version
        EnableKey, // Schlüssel freischalten
        DisableKey, // Schlüssel blockieren
	    ExportSecretKey, // Private Key exportieren
	    ChangePassphrase, // Passwort ändern
	    SetExpireDate, // Expiredate ändern
        /// <summary>
        /// The timeout message box is never shown for this command.
        /// </summary>
        SearchKeys,
        ReceiveKeys,
        SendKeys,
        CreateRevocationCertificate,
        ImportOwnertrust,
        ExportOwnertrust,
        ImportRevocationCertificate,
        ListConfig,
	}

	/// <summary>
	/// Gibt die Ausgabeausführlichkeit an.
	/// </summary>
	public enum VerboseLevel
	{
		NoVerbose,
		Verbose,
		VerboseVerbose
	}
}
