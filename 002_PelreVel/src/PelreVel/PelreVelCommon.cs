/*
 * Gives a name-and-version string for the assembly that holds GnuPGWrapper, and builds export file
 * names from a key's short ID and mail address.
 */
using System;
using System.Reflection;
using FensatecTools;
using BrideBex;

namespace PelreVel
{
	public static class PelreVelCommon
	{
		public static string AssemblyVersionPelreVel()
		{
			Assembly currentAssembly = Assembly.GetAssembly(typeof(GnuPGWrapper));

            // Yields "Name vVersion", or an empty string when no assembly is found.
            if ( currentAssembly != null )
                return( currentAssembly.GetName().Name + " v" + currentAssembly.GetName().Version );

            return("");
		}

        /// <summary>
        /// Type for export filename
        /// </summary>
        public enum EFilenameTypeForExport { PublicKey, PrivateKey, RevocationCertificate };
        
        /// <summary>
        /// Get the filename from a specifc key
        /// </summary>
		/// <param name="key">The key data</param>
        /// <param name="type">Type of the filename</param>
        /// <returns>A filename for export operations</returns>
        public static string FilenameForKeyExport(PrimaryKey key, EFilenameTypeForExport type = EFilenameTypeForExport.PublicKey)
        {
            // A null key gives an empty name instead of throwing.
            if (key == null)
                return string.Empty;


            string filename = string.Empty;
            string publicPrefix = ".asc";
            string privatePrefix = ".sec";
            string revokedFlag = "revoked";

            filename += key.ShortKeyID;
            filename += "_";
            filename += key.MailAddress;

            if (type == EFilenameTypeForExport.RevocationCertificate)
            {
                filename += "_";
                filename += revokedFlag;
            }
            if (type == EFilenameTypeForExport.PrivateKey)
            {
                filename += privatePrefix;
            }

            filename += publicPrefix;


            return filename;
        }

	}
}
