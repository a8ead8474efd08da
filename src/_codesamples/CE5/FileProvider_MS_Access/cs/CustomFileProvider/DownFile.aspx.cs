/*
 * Serves one stored file: it reads the fsitems row whose id is in the fileid query string from
 * access.mdb beside the page, then writes the bytes with a content type taken from the stored file
 * name. The connection is disposed in finally, before any output is written.
 */
using System;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Data.OleDb;

namespace CustomFileProvider.AccessSample1
{
	public class DownFile : System.Web.UI.Page
	{
		protected override void OnInit(EventArgs e)
		{
			DateTime createdt;
			string filename;
			int filesize;
			byte[] filedata;
			
			OleDbConnection conn = new OleDbConnection();
			try
			{
				conn.ConnectionString = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source="+ Server.MapPath("access.mdb");
				conn.Open();
				// int.Parse throws when fileid is missing or not numeric, so only an integer ever
				// reaches the query text.
				int fileid = int.Parse( Request.QueryString["fileid"]);
				using( OleDbCommand dc = new OleDbCommand("select * from fsitems where id="+fileid,conn) )
				{
					using( OleDbDataReader dr = dc.ExecuteReader() )
					{
						if( !dr.Read() )
							throw new HttpException(404," File Not Found ");
						createdt = dr.GetDateTime(dr.GetOrdinal("createdt"));
						filename = dr.GetString(dr.GetOrdinal("filename"));
						filesize = dr.GetInt32(dr.GetOrdinal("filesize"));
						filedata = (byte[])dr["filedata"];
					}
				}
			}
			finally
			{
				if(conn!=null) conn.Dispose();
			}
			
			Response.ClearHeaders();
			Response.ContentType = MimeMapping.GetMimeMapping(filename);
			// The filename* form percent-encodes the name as UTF-8, so "a b.pdf" is sent as
			// "a%20b.pdf".
			Response.AddHeader("Content-Disposition","inline; filename*=UTF-8''"+Uri.EscapeDataString(filename));
			Response.AddHeader("Content-Length",filesize.ToString());
			Response.BinaryWrite( filedata );
			Response.End();
		}
	}
}
