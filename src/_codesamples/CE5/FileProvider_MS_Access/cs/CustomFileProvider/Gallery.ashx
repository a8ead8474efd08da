<%@ WebHandler Language="C#" Class="CustomFileProvider.AccessSample1.Gallery" %>
// The gallery example: the host's part that CuteEditor's gallery dialogs do in the product.
// For a visitor who has opened UseMdb.aspx, it creates the storage that the editor's settings name,
// rooted at the editor's gallery path, and runs the one call named by ?call=, writing its result as plain text.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Web;
using System.Web.SessionState;
using CuteEditor.Impl;

namespace CustomFileProvider.AccessSample1
{
	public class Gallery : IHttpHandler, IRequiresSessionState
	{
		public bool IsReusable
		{
			get { return false; }
		}

		public void ProcessRequest(HttpContext context)
		{
			string iconlocations; string handlername; NameValueCollection settings;
			if( !CuteEditor.CEU.SplitEditorSetting(context,out iconlocations,out handlername,out settings) )
				throw new HttpException(403,"Open UseMdb.aspx first");

			FileStorage fs = (FileStorage)Activator.CreateInstance(Type.GetType(settings["CuteEditorFileStorageType"],true),context);
			fs.VirtualRoot = settings[CuteEditor.CEU.GalleryPathKey];

			HttpRequest q = context.Request;
			string path = q["path"];
			string target = q["target"];
			string name = q["name"];
			HttpResponse w = context.Response;
			w.ContentType = "text/plain";
			switch( q["call"] )
			{
			case "dirs":
				foreach( DirectoryItem item in fs.GetDirectoryItems(path,true) )
					w.Write(item.Path+" "+item.ChildCount+"\n");
				break;
			case "files":
				foreach( FileItem item in fs.GetFileItems(path,q["pattern"]) )
					w.Write(item.Path+" "+item.Length+" "+item.Url+"\n");
				break;
			case "text": w.Write(fs.GetDirectoryText(path)); break;
			case "parent": w.Write(fs.GetParentDirectory(path)); break;
			case "name": w.Write(fs.GetFileName(path)); break;
			case "data": w.BinaryWrite(fs.GetFileData(path)); break;
			case "upload":
				HttpPostedFile file = q.Files[0];
				byte[] data = new BinaryReader(file.InputStream).ReadBytes(file.ContentLength);
				w.Write(fs.CreateFile(path,file.FileName,data));
				break;
			case "mkdir": w.Write(fs.CreateDirectory(path,name)); break;
			case "rmdir": fs.DeleteDirectory(path); break;
			case "rm": fs.DeleteFile(path); break;
			case "renamedir": w.Write(fs.RenameDirectory(path,name)); break;
			case "rename": w.Write(fs.RenameFile(path,name)); break;
			case "movedir": w.Write(fs.MoveDirectory(path,target)); break;
			case "move": w.Write(fs.MoveFile(path,target)); break;
			case "copydir": w.Write(fs.CopyDirectory(path,target)); break;
			case "copy": w.Write(fs.CopyFile(path,target)); break;
			case "url": w.Write(fs.GetFileUrl(path)); break;
			case "translate": w.Write(fs.TranslateTargetDirectory(path,target)); break;
			case "size": w.Write(fs.GetDirectorySize(path)); break;
			default: throw new HttpException(400,"Unknown call");
			}
		}
	}
}
