/*
 * Holds an HKP key submission: the armored text from the POST field keytext and whether the nm
 * option was set. IsValid checks only that some key text was supplied.
 */
using System.Web;

namespace KeyServer
{
    public class HkpAdd
    {
        public HkpAdd(HttpContext cont)
        {
            HttpHelper helper = new HttpHelper(cont);
            Keytext = helper.GetPostVariable("keytext");
            NoModification = helper.HasOption("nm");
        }

        public HkpAdd(bool nm, string keyText)
        {
            NoModification = nm;
            Keytext = keyText;
        }

        public bool IsValid()
        {
            return Keytext != null;
        }

        public bool NoModification { get; protected set; }

        public string Keytext { get; protected set; }
    }
}
