/*
 * Article page class whose Page_Load is empty, adding no behavior to Page.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Enterprise.Articles
{
	public class Enterprise_Car_Sales : System.Web.UI.Page
	{
		protected void Page_Load(object sender, System.EventArgs e)
		{
		}
	}
}
