/*
 * Sets the culture for the library's resource strings, then has GnuPG reload its resources.
 */
using System.Globalization;

namespace PelreVel
{
    public class LibrarySwitches
    {
        public static void SetLibCulture(CultureInfo ci)
        {
            PelreVel.Properties.Resources.Culture = ci;
            GnuPG.InitResources(true);
        }
    }
}
