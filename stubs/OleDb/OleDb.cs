// Stand-in for the Access engine (Microsoft.ACE.OLEDB.12.0), which Mono cannot load: the System.Data.OleDb
// members that the sample calls, handing the work to SQLite through Mono.Data.Sqlite; the database file is an
// SQLite file. The sample's Access SQL is taken as written: + joining strings, right() and len(), ? in order.
// Compiled into the sample's own assembly off Windows, where it wins over System.Data's OleDb types (CS0436).
using System;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
	public enum OleDbType
	{
		Date = 7
	}

	public class OleDbConnection : IDisposable
	{
		internal SqliteConnection conn = new SqliteConnection();

		static OleDbConnection()
		{
			SqliteFunction.RegisterFunction(typeof(RightFunction));
		}

		// "Provider=...;Data Source=FILE": SQLite takes the Data Source and passes over the Provider
		public string ConnectionString
		{
			set { conn.ConnectionString = value; }
		}

		public ConnectionState State
		{
			get { return conn.State; }
		}

		public void Open()
		{
			conn.Open();
		}

		public void Dispose()
		{
			conn.Dispose();
		}
	}

	// Access's right(text,n): the last n characters (right is a keyword in SQLite, so the SQL names it access_right)
	[SqliteFunction(Name="access_right",Arguments=2,FuncType=FunctionType.Scalar)]
	class RightFunction : SqliteFunction
	{
		public override object Invoke(object[] args)
		{
			string text = (string)args[0];
			// An n longer than the text throws here, where Access's Right gives back the whole
			// text.
			return text.Substring(text.Length-Convert.ToInt32(args[1]));
		}
	}

	public class OleDbCommand : IDisposable
	{
		SqliteCommand cmd = new SqliteCommand();

		public OleDbCommand()
		{
		}

		public OleDbCommand(string commandtext,OleDbConnection connection)
		{
			CommandText = commandtext;
			Connection = connection;
		}

		public OleDbConnection Connection
		{
			set { cmd.Connection = value.conn; }
		}

		public string CommandText
		{
			set
			{
				string sql = Regex.Replace(value,@"\bright\(","access_right(",RegexOptions.IgnoreCase);
				sql = Regex.Replace(sql,@"\blen\(","length(",RegexOptions.IgnoreCase);
				// Every + becomes ||, in sums and quoted text as well; OleDbCommand hands its text
				// to the provider unchanged.
				cmd.CommandText = sql.Replace("+","||");
			}
		}

		public OleDbParameterCollection Parameters
		{
			get { return new OleDbParameterCollection(cmd); }
		}

		public OleDbDataReader ExecuteReader()
		{
			return new OleDbDataReader(cmd);
		}

		public void Dispose()
		{
			cmd.Dispose();
		}
	}

	public class OleDbParameterCollection
	{
		SqliteCommand cmd;

		internal OleDbParameterCollection(SqliteCommand cmd)
		{
			this.cmd = cmd;
		}

		// the name is passed over: SQLite binds parameters without a name by their order, as Access binds ?
		public OleDbParameter AddWithValue(string name,object value)
		{
			SqliteParameter parameter = new SqliteParameter();
			parameter.Value = value;
			cmd.Parameters.Add(parameter);
			return new OleDbParameter();
		}
	}

	// SQLite stores a parameter by its value's own type, so the type set here changes nothing
	public class OleDbParameter
	{
		public OleDbType OleDbType;
	}

	public class OleDbDataReader : IDisposable
	{
		SqliteCommand cmd;
		SqliteDataReader dr;

		internal OleDbDataReader(SqliteCommand cmd)
		{
			this.cmd = cmd;
			dr = cmd.ExecuteReader();
		}

		public object this[int i]
		{
			get { return dr[i]; }
		}

		public object this[string name]
		{
			get { return dr[name]; }
		}

		public bool Read()
		{
			return dr.Read();
		}

		public int GetOrdinal(string name)
		{
			return dr.GetOrdinal(name);
		}

		public int GetInt32(int i)
		{
			return dr.GetInt32(i);
		}

		public string GetString(int i)
		{
			return dr.GetString(i);
		}

		public DateTime GetDateTime(int i)
		{
			return dr.GetDateTime(i);
		}

		// the command goes with its reader, as the sample never disposes its own
		public void Close()
		{
			dr.Close();
			cmd.Dispose();
		}

		public void Dispose()
		{
			Close();
		}
	}
}
