/*
 * Keeps a virtual file tree in the Access table fsitems, where each row is a file or a directory
 * identified by its full slash-separated path and its parent path. Each public operation first
 * resolves its path arguments with CalcPath against VirtualRoot. It then runs SQL inside an
 * EnterQuery scope, which opens the shared connection on first use and closes it when that
 * outermost scope is disposed, so nested helpers such as GetItemId reuse the open connection.
 * Queries use {n} placeholders that ExecuteReader turns into positional OleDb parameters.
 * Directory rename, move and copy rewrite descendant rows by swapping the old path prefix for the
 * new one.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Web;
using System.IO;
using System.Text.RegularExpressions;

using CuteEditor.Impl;

namespace CustomFileProvider.AccessSample1
{
	public class AccessFileStorage : FileStorage
	{
		/// <summary>
		/// Only the Disposer returned by the EnterQuery call that opened the connection has fs set,
		/// so disposing the Disposer of a nested scope leaves the connection open. Clearing fs
		/// makes a second Dispose do nothing.
		/// </summary>
		private class Disposer : IDisposable
		{
			public AccessFileStorage fs;
			public void Dispose()
			{
				if( fs!=null )
				{
					fs.conn.Dispose();
					fs=null;
				}
			}
		}
		
		/// <summary>
		/// Shared by every query of this instance and opened lazily by EnterQuery.
		/// </summary>
		OleDbConnection conn;
		/// <summary>
		/// The database file path and the download page URL both come from the editor settings. If
		/// SplitEditorSetting returns false, both stay null.
		/// </summary>
		string accessfile;
		string downfile;
		string root = "/";

		public AccessFileStorage(HttpContext context) : base(context)
		{
			string iconlocations; string handlername; System.Collections.Specialized.NameValueCollection settings;
			if( CuteEditor.CEU.SplitEditorSetting(context,out iconlocations,out handlername,out settings) )
			{
				accessfile = settings["AccessFile"];
				downfile = settings["DownFile"];
			}
			
			conn = new OleDbConnection();
		}
		
		/// <summary>
		/// Returns 0 when no row has exactly this path, and callers treat 0 as "not found".
		/// </summary>
		protected int GetItemId( string path )
		{
			using( EnterQuery() )
			{
				using( OleDbDataReader dr = ExecuteReader("select id from fsitems where path={0}",path) )
				{
					if( dr.Read() )
						return dr.GetInt32(0);
				}
			}
			return 0;
		}
		protected string GetItemPath( int id )
		{
			using( EnterQuery() )
			{
				using( OleDbDataReader dr = ExecuteReader("select path from fsitems where id={0}",id) )
				{
					if( dr.Read() )
						return dr.GetString(0);
				}
			}
			return null;
		}

		/// <summary>
		/// Subdirectories are the isdir rows whose parentpath equals the resolved path. With
		/// getcount, each child's count covers both its files and its subdirectories, at a cost of
		/// one extra query per child, run after the first reader is closed.
		/// </summary>
		public override DirectoryItem[] GetDirectoryItems(string dirpath,bool getcount)
		{
			dirpath = CalcPath(VirtualRoot,dirpath);
		
			System.Collections.ArrayList arrayList = new System.Collections.ArrayList();
			using( EnterQuery() )
			{
				using( OleDbDataReader dr = ExecuteReader("select * from fsitems where isdir=true and parentpath={0} order by path ", dirpath ) )
				{
					while( dr.Read() )
					{
						DirectoryItem item = new DirectoryItem();
						item.Path =  dr["path"].ToString();
						item.Name = Path.GetFileName(item.Path);
						arrayList.Add(item);
					}
				}
				
				if( getcount )
				{
					foreach(DirectoryItem item in arrayList)
					{
						using( OleDbDataReader dr = ExecuteReader("select count(*) from fsitems where parentpath={0}",item.Path) )
						{
							dr.Read();
							item.ChildCount = dr.GetInt32(0);
						}
					}
				}
			}
			
			return (DirectoryItem[])arrayList.ToArray(typeof(DirectoryItem));
		}
	
		public override FileItem[] GetFileItems(string dirpath,string searchpattern)
		{
			dirpath = CalcPath(VirtualRoot,dirpath);
		
			System.Collections.ArrayList arrayList = new System.Collections.ArrayList();
			using( EnterQuery() )
			{
				// A null pattern matches everything, and "*" becomes the LIKE wildcard, so "*.jpg"
				// turns into "%.jpg". The pattern is matched against the full path, so "%.jpg"
				// matches "/img/a.jpg".
				if( searchpattern==null ) searchpattern = "%";
				searchpattern = searchpattern.Replace("*","%");

				using( OleDbDataReader dr = ExecuteReader("select id,path,createdt,filename,filesize from fsitems where isdir=false and parentpath={0} and path like {1} order by path ", dirpath , searchpattern) )
				{
					while( dr.Read() )
					{
						FileItem item = new FileItem();
						item.Path =  dr["path"].ToString();
						item.Name = Path.GetFileName(item.Path);
						item.Length = (int)dr["filesize"];
						// Only createdt is stored, so it serves as both the creation time and the
						// last write time.
						item.CreationTime = item.LastWriteTime = (DateTime)dr["createdt"];
						item.Url = downfile+ "?fileid=" + dr["id"];
						arrayList.Add(item);
					}
				}
			}
			
			return (FileItem[])arrayList.ToArray(typeof(FileItem));
		}
		
		public override string GetDirectoryText(string dirpath)
		{
			dirpath = CalcPath(VirtualRoot,dirpath);
		
			return dirpath; // database name is path name
		}
		
		public override string GetParentDirectory(string dirpath)
		{
			dirpath = CalcPath(VirtualRoot,dirpath);
			
			if( dirpath=="/" )
				return null;
			
			// Any failure from GetDirectoryName is rethrown as an Exception whose message is the
			// offending path.
			try
			{
				return  Path.GetDirectoryName(dirpath);
			}
			catch
			{
				throw new Exception(dirpath);
			}
		}
		
		private string GetFileDirectory(string filepath)
		{
			filepath = CalcPath(VirtualRoot,filepath);
		
			return Path.GetDirectoryName(filepath);
		}
		
		public override string GetFileName(string filepath)
		{
			filepath = CalcPath(VirtualRoot,filepath);
		
			return Path.GetFileName(filepath);
		}

		public override byte[] GetFileData(string filepath)
		{
			filepath = CalcPath(VirtualRoot,filepath);
		
			using( EnterQuery() )
			{
				using( OleDbDataReader dr = ExecuteReader("select filedata from fsitems where path={0}",filepath) )
				{
					if( dr.Read() )
						return (byte[])dr[0];
				}
			}
			
			return null;
		}
		
		public override string CreateFile(string dirpath,string filename,byte[] filedata)
		{
			// required parameters
			// dirpath is virtual path relative to VirtualRoot , can be absolute
			// filename is a file name without absolute path
			// filedata is bytes of file content
			
			// return value is absolute path and filename ( an existing file is replaced )
		
			dirpath = CalcPath(VirtualRoot,dirpath);
			filename = Path.GetFileName(filename); // be save guard
			// Path.Combine can insert a backslash, and replacing it keeps the stored paths in the
			// same form as the ones queried. For example, "/docs" and "a.txt" become
			// "/docs/a.txt".
			string filepath = Path.Combine(dirpath,filename).Replace("\\","/");
			
			using( EnterQuery() )
			{
				// The root has no row of its own, so only a non-root parent must exist.
				if( dirpath!="/" )
				{
					int dirid = GetItemId(dirpath);
					if( dirid==0 )
						throw new Exception("path '"+dirpath+"' not found");
				}
				
				int id = GetItemId(filepath);
				// An existing file with the same path is updated in place, which keeps its id and
				// therefore its download URL.
				if( id!=0 )
				{
					ExecuteNonQuery("update fsitems set createdt={1},filesize={2},filedata={3} where id={0}",
						id,DateTime.Now,filedata.Length,filedata);
				}
				else
				{
					ExecuteNonQuery("insert into fsitems (path,isdir,parentpath,createdt,filename,filesize,filedata) values ({0},0,{1},{2},{3},{4},{5})",
						filepath,dirpath,DateTime.Now,filename,filedata.Length,filedata);
				}
				
				return filepath;
			}
		}
		
		public override string CreateDirectory(string dirpath,string dirname)
		{
			// required parameters
			// dirpath is virtual path relative to VirtualRoot , can be absolute
			// dirname is a directory name only
			
			// return value is absolute path 

			dirpath = CalcPath(VirtualRoot,dirpath);
			dirname = Path.GetFileName(dirname); // be save guard
			string path = Path.Combine(dirpath,dirname).Replace("\\","/");
			
			using( EnterQuery() )
			{
				if( dirpath!="/" )
				{
					int dirid = GetItemId(dirpath);
					if( dirid==0 )
						throw new Exception("path '"+dirpath+"' not found");
				}
				
				int id = GetItemId(path);
				// Creating a directory that already exists inserts nothing and still returns its
				// path.
				if( id==0 )
				{
					ExecuteNonQuery("insert into fsitems (path,isdir,parentpath) values ({0},1,{1})",
						path, dirpath );
				}
				
				return path;
			}
		}
		
		public override void DeleteDirectory(string dirpath)
		{
			// required parameters
			// dirpath is virtual path relative to VirtualRoot , can be absolute
			
			dirpath = CalcPath(VirtualRoot,dirpath);

			using( EnterQuery() )
			{
				ExecuteNonQuery("delete from fsitems where path={0}",dirpath);
				// The "/%" suffix removes only descendants. Deleting "/a" removes "/a/x" and
				// "/a/x/y.txt" but not the sibling "/ab".
				ExecuteNonQuery("delete from fsitems where path like {0}+'/%'",dirpath);
			}
		}

		public override void DeleteFile(string filepath)
		{
			// required parameters
			// filepath is virtual path relative to VirtualRoot , can be absolute

			filepath = CalcPath(VirtualRoot,filepath);

			using( EnterQuery() )
			{
				// The isdir=false condition keeps this from removing a directory row that has the
				// same path.
				ExecuteNonQuery("delete from fsitems where isdir=false and path={0}",filepath);
			}
		}

		public override string RenameDirectory(string dirpath,string name)
		{
			// required parameters
			// dirpath is virtual path relative to VirtualRoot , can be absolute
			// name is a directory name only
			
			// return value is absolute path 


			dirpath = CalcPath(VirtualRoot,dirpath);

			// calc new path			
			string dir = GetFileDirectory(dirpath)	;		
			string newpath = Path.Combine(dir,name).Replace("\\","/");
			
			using( EnterQuery() )
			{
				// The first update renames the directory row, whose parent stays the same. The
				// second rewrites each descendant by keeping the text after the old prefix. For
				// "/a" (length 2) renamed to "/b", "/a/x/y.txt" becomes "/b" + right(path, 10-2) =
				// "/b/x/y.txt", and parentpath is rewritten the same way.
				ExecuteNonQuery("update fsitems set path={0} where path={1}", newpath,dirpath);
				ExecuteNonQuery("update fsitems set path={0}+right(path,len(path)-{2}) , parentpath={0}+right(parentpath,len(parentpath)-{2}) where path like {1}+'/%'", newpath,dirpath,dirpath.Length);
			}
			return newpath;
		}

		public override string RenameFile(string filepath,string name)
		{
			// required parameters
			// filepath is virtual path relative to VirtualRoot , can be absolute
			// name is a file name only (with extension)
			
			// return value is absolute path 

			filepath = CalcPath(VirtualRoot,filepath);

			// calc new path			
			string dir = GetFileDirectory(filepath);			
			string newpath = Path.Combine(dir,name).Replace("\\","/");
			
			using( EnterQuery() )
			{
				ExecuteNonQuery("update fsitems set path={0} where path={1}", newpath,filepath);
			}
			return newpath;
		}

		public override string MoveDirectory(string dirpath,string targetdir)
		{
			// required parameters
			// dirpath is virtual path relative to VirtualRoot , can be absolute
			// targetdir is virtual target path relative to VirtualRoot , can be absolute
			
			// return value is absolute new dirpath

			dirpath = CalcPath(VirtualRoot,dirpath);
			targetdir = CalcPath(VirtualRoot,targetdir);

			// calc new path			
			string dirname= Path.GetFileName(dirpath);			
			string newpath = Path.Combine(targetdir,dirname).Replace("\\","/");
			
			using( EnterQuery() )
			{
				// Only the moved directory's own row takes targetdir as its new parent. Its
				// descendants get new paths through the prefix swap on the next line.
				ExecuteNonQuery("update fsitems set path={0} ,parentpath={2} where path={1}",newpath,dirpath,targetdir);
				ExecuteNonQuery("update fsitems set path={0}+right(path,len(path)-{2}) , parentpath={0}+right(parentpath,len(parentpath)-{2}) where path like {1}+'/%'", newpath,dirpath,dirpath.Length);
			}
			return newpath;
		}

		public override string MoveFile(string filepath,string targetdir)
		{
			// required parameters
			// filepath is virtual path relative to VirtualRoot , can be absolute
			// targetdir is virtual target path relative to VirtualRoot , can be absolute
			
			// return value is absolute new filepath

			filepath = CalcPath(VirtualRoot,filepath);
			targetdir = CalcPath(VirtualRoot,targetdir);

			// calc new path
			string newpath = targetdir.TrimEnd('/') + "/" + GetFileName(filepath);
			
			using( EnterQuery() )
			{
				ExecuteNonQuery("update fsitems set path={2} , parentpath={1} where path={0}", filepath,targetdir,newpath);
			}
			return newpath;
		}
		
		public override string CopyDirectory(string dirpath,string targetdir)
		{
			dirpath = CalcPath(VirtualRoot,dirpath);
			targetdir = CalcPath(VirtualRoot,targetdir);
			string newpath = Path.Combine(targetdir,Path.GetFileName(dirpath)).Replace("\\","/");
		
			using( EnterQuery() )
			{
				// Inserts a new directory row, then copies every descendant with INSERT…SELECT,
				// applying the same prefix swap to path and parentpath. The copied rows get new
				// ids.
				ExecuteNonQuery("insert into fsitems (path,isdir,parentpath) values ({0},1,{1})",newpath,targetdir);
				ExecuteNonQuery("insert into fsitems (path,isdir,parentpath,createdt,filename,filesize,filedata) select {0}+right(path,len(path)-{2}),isdir,{0}+right(parentpath,len(parentpath)-{2}),createdt,filename,filesize,filedata from fsitems where path like {1}+'/%'", newpath,dirpath,dirpath.Length);
			}
			return newpath;
		}
	
		public override string CopyFile(string filepath,string targetdir)
		{
			// Holding a scope here lets GetFileName, GetFileData and CreateFile share one opened
			// connection. Each of them resolves its own path.
			using( EnterQuery() )
			{
				return CreateFile(targetdir,GetFileName(filepath),GetFileData(filepath));
			}
		}
		
		// Database Operations

		protected IDisposable EnterQuery()
		{
			// Only the call that finds the connection closed opens it, with a connection string
			// rebuilt from accessfile, and returns a Disposer bound to this instance. Calls made
			// while it is open get an unbound Disposer, so the connection stays open until the
			// outermost using ends.
			if( conn.State==ConnectionState.Closed )
			{
				conn.ConnectionString = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source="+accessfile;
				conn.Open();
				
				Disposer dd = new Disposer();
				dd.fs = this;
				return dd;
			}
			else
			{
				return new Disposer();
			}
		}

		public void ExecuteNonQuery(string commandtext,params object[] args)
		{
			// Runs the statement through a reader and closes that reader immediately.
			ExecuteReader(commandtext,args).Close();
		}
		
		/// <summary>
		/// Each {n} becomes "?" and appends args[n] as a parameter in the order the placeholders
		/// appear, because OleDb parameters are positional; a repeated placeholder adds its value
		/// again. The descendant update in RenameDirectory uses {0},{2},{0},{2},{1}, so it adds
		/// five parameters in that order. The caller owns and must close the returned reader.
		/// </summary>
		private OleDbDataReader ExecuteReader(string commandtext,params object[] args)
		{
			OleDbCommand dc = new OleDbCommand();
			dc.Connection = conn;
			if( args != null ) {
				commandtext = Regex.Replace(commandtext, @"\{(\d+)\}", m => {
					AddParameter(dc, args[int.Parse(m.Groups[1].Value)]);
					return "?";
				});
			}
			
			dc.CommandText = commandtext;
			return dc.ExecuteReader();
		}
		
		private static void AddParameter(OleDbCommand dc, object value)
		{
			// Null becomes DBNull. DateTime values are given OleDbType.Date in place of the type
			// AddWithValue infers.
			OleDbParameter parameter = dc.Parameters.AddWithValue("?", value ?? DBNull.Value);
			if (value is DateTime)
				parameter.OleDbType = OleDbType.Date;
		}
		
		/// <summary>
		/// Strs[b] holds the two-digit uppercase hex form of b, because index i + j*16 gets digit j
		/// followed by digit i. For example, 0x3A (i=10, j=3) gives "3A". The table is built once
		/// in the static constructor.
		/// </summary>
		private class Bytes {
			public static string[] Strs;
			static Bytes() {
				string hexdigits = "0123456789ABCDEF";
				Strs = new string[256];
				for (int i = 0; i < 16; i++) {
					for (int j = 0; j < 16; j++) {
						Strs[i + j * 16] = hexdigits[j].ToString() + hexdigits[i];
					}
				}
			}
		}
		
		/// <summary>
		/// Renders a value as Access SQL literal text. Strings are quoted with doubled apostrophes,
		/// so O'Neil becomes 'O''Neil'. Dates go between # signs, GUIDs go in braces, and types not
		/// listed are quoted as strings.
		/// </summary>
		public string Translate(object value) {

			if (value == null || DBNull.Value.Equals(value))
				return "NULL";

			switch ( value.GetType().FullName )
			{
			case "System.Char":
			case "System.String":
				return "'" + value.ToString().Replace("'", "''") + "'";
				
			case "System.DateTime":
				return "#" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss") + "#";

			case "System.Boolean":
				return ((bool)value) ? "True" : "False";

			case "System.Guid":
				return "{" + value.ToString() + "}";
			
			case "System.Byte[]":
				return TranslateBytes((byte[])value);
			
			case "System.Byte":
			case "System.SByte":
			case "System.UInt16":
			case "System.UInt32":
			case "System.UInt64":
			case "System.Int16":
			case "System.Int32":
			case "System.Int64":
			case "System.Decimal":
				return value.ToString();

			case "System.Single":
				return TranslateDouble((float)value);

			case "System.Double":
				return TranslateDouble((double)value);

			default:
				return "'" + value.ToString().Replace("'", "''") + "'";
			}
		}

		private string TranslateBytes(byte[] value) {
			
			int length = value.Length;
			// An empty array becomes NULL rather than a bare "0x".
			if (length == 0)
				return "NULL";

			System.Text.StringBuilder builder = new System.Text.StringBuilder();
			
			builder.Append("0x");
			for (int n = 0; n < length; n++) {
				builder.Append(Bytes.Strs[value[n]]);
			}
			return builder.ToString();
		}

		private string TranslateDouble(double value) {
		
			if (Double.IsInfinity(value))
				throw new ArgumentException("number value is Infinity");

			if (Double.IsNaN(value))
				throw new ArgumentException("number value is NaN");

			return value.ToString();
		}

		// paths

		public override string VirtualRoot {
			get { 
			    return root;
			}
			// An application-relative "~/files/" becomes "/files/" and then "/files". The trailing
			// slash is kept only for the root.
			set {
			    if( value==null) throw new ArgumentNullException("VirtualRoot");
			    if( value.StartsWith("~/")) value = value.Remove(0,1);
				if( !value.StartsWith("/")) throw new ArgumentException("Path must be rooted");
				
				root = value;
				if( root!="/") root = root.TrimEnd('/');				
			}
		}
		
		/// <summary>
		/// Resolves relpath against a base path, first resolving a non-rooted base against
		/// VirtualRoot. An empty relpath returns the base. An absolute relpath is returned without
		/// its trailing slash and must not contain "..". A relative relpath is walked segment by
		/// segment.
		/// </summary>
		private string CalcPath(string path,string relpath)
		{
			// fix errors
			path = path.Replace('\\','/');
			if( !path.StartsWith("/") ) 
				path = CalcPath(VirtualRoot,path);

			if( relpath==null || relpath=="")
			{
				return path;
			}
			else if(relpath.StartsWith("/"))
			{
				if( relpath.IndexOf("..") != -1 )
					throw new Exception("Absolute path can't contain '..'");
				if( relpath=="/")
					return relpath;
				return relpath.TrimEnd('/');
			}
			else
			{
				string[] parts = relpath.Split("/\\".ToCharArray());
				foreach(string part in parts)
				{
					if(part=="")
					{
						continue;
					}
					else if(part=="..")
					{
						// backup one
						int p = -1;
						// Starting the search at Length-2 skips a trailing slash. From "/a/b",
						// ".." finds the '/' at index 2 and leaves "/a". From "/a", it leaves "",
						// which ends as "/".
						if( path!=null && path!="")
							p = path.LastIndexOf('/',path.Length-2);
						
						if( p==-1 )
						{
							path = null;
						}
						else
						{
							path = path.Substring(0,p);
						}
					}
					else
					{
						path = path + "/" + part;
					}
				}
				
				if( path=="" )
					return "/";

				// Collapses a doubled slash, for example when the base "/" gets "/a" appended.
				return path.Replace("//","/");
			}
		}
		
		// down file
		
		public override string GetFileUrl( string filepath )
		{
			filepath = CalcPath(VirtualRoot,filepath);

			// An unknown path yields fileid=0.
			return downfile + "?fileid=" + GetItemId(filepath);
		}

		/// <summary>
		/// Unlike CalcPath, a rooted relpath is placed under VirtualRoot here, so root "/files"
		/// with "/img" gives "/files/img".
		/// </summary>
		public override string TranslateTargetDirectory(string dirpath,string relpath)
		{
			if(relpath.StartsWith("/"))
				return (VirtualRoot+relpath).Replace("//","/");
			else
				return CalcPath(dirpath,relpath);		
		}
		
		public override double GetDirectorySize(string dirpath)
		{
			dirpath = CalcPath(VirtualRoot,dirpath);

			using( EnterQuery() )
			{
				// Sums the file sizes at every depth below dirpath through the prefix LIKE. SUM
				// over no rows returns DBNull, which maps to 0.
				using( OleDbDataReader dr = ExecuteReader("select sum(filesize) from fsitems where isdir=false and path like {0}",dirpath.TrimEnd('/')+"/%") )
				{
					dr.Read();
					return dr[0] is DBNull ? 0 : Convert.ToDouble(dr[0]);
				}
			}
		}
	}
}
