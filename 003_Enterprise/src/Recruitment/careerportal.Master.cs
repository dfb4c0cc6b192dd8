/*
 * Master page class for the recruitment pages that exposes two placeholders and a server form,
 * with no load logic.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Enterprise.Recruitment
{
	public class careerportal : System.Web.UI.MasterPage
	{
		protected System.Web.UI.WebControls.ContentPlaceHolder head;
		/// <summary>
		/// ASP.NET assigns this field from the server-side form control with the ID form1.
		/// </summary>
		protected System.Web.UI.HtmlControls.HtmlForm form1;
		protected System.Web.UI.WebControls.ContentPlaceHolder ContentPlaceHolder1;
		protected void Page_Load(object sender, System.EventArgs e)
		{
		}
	}
}
