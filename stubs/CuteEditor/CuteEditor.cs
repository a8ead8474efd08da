// Stand-in for CuteEditor, the host (the maker's product, which is not had here): only what the sample calls.
// The Editor is a multi-line text box that hands its Setting, with the gallery path, on to the
// visitor's later requests through the session, where CEU.SplitEditorSetting finds it.
using System;
using System.Collections.Specialized;
using System.Web;
using System.Web.UI.WebControls;

namespace CuteEditor
{
	public class Editor : TextBox
	{
		NameValueCollection setting = new NameValueCollection();

		public Editor()
		{
			TextMode = TextBoxMode.MultiLine;
		}

		public NameValueCollection Setting
		{
			get { return setting; }
		}

		public void SetSecurityGalleryPath(string path)
		{
			setting[CEU.GalleryPathKey] = path;
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			Page.Session[CEU.SessionKey] = setting;
		}
	}

	public class CEU
	{
		public const string GalleryPathKey = "SecurityGalleryPath";
		internal const string SessionKey = "CuteEditor.Setting";

		public static bool SplitEditorSetting(HttpContext context,out string iconlocations,out string handlername,out NameValueCollection settings)
		{
			iconlocations = handlername = null;
			settings = context.Session==null ? null : (NameValueCollection)context.Session[SessionKey];
			return settings!=null;
		}
	}
}

namespace CuteEditor.Impl
{
	public class DirectoryItem
	{
		public string Path;
		public string Name;
		public int ChildCount;
	}

	public class FileItem
	{
		public string Path;
		public string Name;
		public int Length;
		public DateTime CreationTime;
		public DateTime LastWriteTime;
		public string Url;
	}

	public abstract class FileStorage
	{
		protected FileStorage(HttpContext context)
		{
		}

		public abstract string VirtualRoot { get; set; }
		public abstract DirectoryItem[] GetDirectoryItems(string dirpath,bool getcount);
		public abstract FileItem[] GetFileItems(string dirpath,string searchpattern);
		public abstract string GetDirectoryText(string dirpath);
		public abstract string GetParentDirectory(string dirpath);
		public abstract string GetFileName(string filepath);
		public abstract byte[] GetFileData(string filepath);
		public abstract string CreateFile(string dirpath,string filename,byte[] filedata);
		public abstract string CreateDirectory(string dirpath,string dirname);
		public abstract void DeleteDirectory(string dirpath);
		public abstract void DeleteFile(string filepath);
		public abstract string RenameDirectory(string dirpath,string name);
		public abstract string RenameFile(string filepath,string name);
		public abstract string MoveDirectory(string dirpath,string targetdir);
		public abstract string MoveFile(string filepath,string targetdir);
		public abstract string CopyDirectory(string dirpath,string targetdir);
		public abstract string CopyFile(string filepath,string targetdir);
		public abstract string GetFileUrl(string filepath);
		public abstract string TranslateTargetDirectory(string dirpath,string relpath);
		public abstract double GetDirectorySize(string dirpath);
	}
}
