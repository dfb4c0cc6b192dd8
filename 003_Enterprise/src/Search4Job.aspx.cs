/*
 * Page class with an empty Page_Load, so System.Web.UI.Page supplies all behavior.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Enterprise
{
	public class Search4Job : System.Web.UI.Page
	{
		protected void Page_Load(object sender, System.EventArgs e)
		{
		}
	}
}
