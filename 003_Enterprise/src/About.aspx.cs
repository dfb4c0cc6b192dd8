/*
 * Page class that adds nothing to System.Web.UI.Page; Page_Load is empty.
 */
namespace Enterprise
{
	public class About : System.Web.UI.Page
	{
		protected void Page_Load(object sender, System.EventArgs e)
		{
		}
	}
}
