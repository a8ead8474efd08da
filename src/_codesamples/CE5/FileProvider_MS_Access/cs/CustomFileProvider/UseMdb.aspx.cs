using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using CuteEditor;


namespace CustomFileProvider.AccessSample1
{
	public class UseMdb : System.Web.UI.Page
	{
		protected CuteEditor.Editor Editor1;
		
		private void Page_Load(object sender, System.EventArgs e)
		{
			// The storage is identified by its assembly-qualified type name.
			Editor1.Setting["CuteEditorFileStorageType"] = typeof(AccessFileStorage).AssemblyQualifiedName;
			// AccessFile and DownFile are the settings the AccessFileStorage constructor reads
			// back.
			Editor1.Setting["AccessFile"] = Server.MapPath("access.mdb");
			Editor1.Setting["DownFile"] = this.ResolveUrl("DownFile.aspx") ;
			Editor1.SetSecurityGalleryPath("/");
		}

		protected override void OnInit(EventArgs e)
		{
			// CODEGEN: This call is required by the ASP.NET Web Forms Designer.
			InitializeComponent();
			// Handlers are attached before base.OnInit so that Page_Load is wired up in time for
			// the Load event.
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.Editor1.TextChanged += new System.EventHandler(this.Editor1_TextChanged);
			this.Load += new System.EventHandler(this.Page_Load);
		}

		private void Editor1_TextChanged(object sender, System.EventArgs e)
		{
		}
	}
}
