/*
 * Declares shared types for keys and signatures: an interface for objects that hold and accept
 * signatures, plus enums for revocation reasons, trust levels, signing levels, validity, key
 * location, signature classes and algorithm numbers. Only declarations appear here, so none of
 * these types carries any behavior of its own.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PelreVel
{
	#region ISignable

	/// <summary>
	/// This interface unites all type of Keys to declare behavior about signatures.
	/// </summary>
	public interface ISignable
	{
		List<Signature> Signatures { get;}

		void AddSignature( Signature toAdd );
	}
	#endregion

	#region enums

	public enum ERevoReasonCategory: byte
	{
		NoReason = 0,
		/// <summary>
		/// Members after NoReason count up from zero, so KeyCompromised is 1 and KeyNoLongerUsed is
		/// 3.
		/// </summary>
		KeyCompromised,
		KeySuperseded,
		KeyNoLongerUsed
	}

	#region Key Trust Level

	#region GPG

	[Obsolete]
	public enum ETrustLevel: byte
	{
		NoAnswer = 1,
		NoTrust,
		Marginal,
		Full,
		Ultimate
	}
	#endregion

	/// <summary>
	/// Each member's underlying value is a character code, so a single status character can be cast
	/// straight to this enum.
	/// </summary>
	public enum KeyTrustLevel
	{
		Unknown 	= 'o',
		Disabled 	= 'd',
		Revoked 	= 'r',
		Expired 	= 'e',
		UnknownOwnerTrust	= '-',
		Undefined	= 'q',
		NoTrust 	= 'n',
		Marginal	= 'm',
		FullTrust	= 'f',
		Ultimate	= 'u'
	}

	#endregion

	public enum ESignLevel: byte
	{
		NoAnswer = 0,
		NotChecked,
		NormalChecked,
		ExcesiveChecked
	}

	public enum KeyValidity
	{
		Unknown = 0,
		Invalid = 1,
		Valid = 2
	}

	public enum KeyLocation
	{
		Unknown = 0,
		Local = 1,
		Keyserver = 2
	}

	public enum SigType {
		BinaryDocument	= 0x00,
		TextDocument	= 0x01,
		Standalone		= 0x03,

		//verify Signature - Key checking
		CertGeneric		     = 0x10,
		CertUnverified	     = 0x11,
		CertCasual		     = 0x12,
		CertSubstantial	     = 0x13,
		SubkeyBinding	     = 0x18,
		PrimkeyBinding	     = 0x19,
		Direct			     = 0x1f,
		Revocation		     = 0x20,
		RevoSub			     = 0x28,
		RevoCert		     = 0x30,
		Timestamp		     = 0x40,
		ThirdParty		     = 0x50,
		Unkown			     = 0x51
	}

	/// <summary>
	/// List of algorithm types with corresponding numbers
	/// </summary>
	public enum Algorithm
	{
		/// <summary>
		/// Values are OpenPGP public-key algorithm identifiers.
		/// </summary>
		RSA = 1,
		ELGE = 16,
		DSA = 17
	}
	#endregion
}
