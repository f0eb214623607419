/*
 * Renders a user control's children as an HTML unordered list. Each child is wrapped in a list
 * item, except nested navigation lists, which are written in place.
 */
using System.Web.UI;

namespace ASPKeyserverP1.templates
{
    public class NavigationList : System.Web.UI.UserControl
    {
        /// <summary>
        /// Replaces the default rendering, so children appear only through this loop.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<ul>\n");
            foreach (Control child in this.Controls)
            {
                //nested lists are written as they are, everything else becomes a list item
                if (child is NavigationList)
                {
                    child.RenderControl(writer);
                }
                else
                {
                    writer.Write("<li>\n");
                    child.RenderControl(writer);
                    writer.Write("</li>");
                }
            }
            writer.Write("</ul>");
        }
    }
}
