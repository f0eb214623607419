using System.Linq;
using System.Globalization;

namespace BrideBex
{
    /// <summary>
    /// Provides static methods allowing to customise the display language of the library from the host program
    /// </summary>
    public class LibrarySwitches
    {
        /// <summary>
        /// Sets the culture, allowing language switching from within the host program. Has to be called before using BrideBex
        /// </summary>
        public static void SetLibCulture(System.Globalization.CultureInfo ci)
        {
            // Only strings looked up after this call are affected. A null culture makes lookups
            // fall back to the thread's current UI culture.
            Properties.Resources.Culture = ci;
        }
    }
}
