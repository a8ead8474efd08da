// Drives the site as it runs: UseMdb.aspx, then Gallery.ashx and DownFile.aspx with the visitor's cookie.
// Each test works in a folder of its own below the gallery's root, so access.mdb may hold anything else.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Xunit;

namespace CustomFileProvider.Tests
{
	/// <summary>
	/// xUnit builds a new instance for each test, so each test has its own HttpClient, its own
	/// cookie container (and so its own session) and its own root folder, and the constructor runs
	/// before each test.
	/// </summary>
	public class SiteTests : IDisposable
	{
		/// <summary>
		/// The SITE environment variable, when set, replaces this default address of the running
		/// site.
		/// </summary>
		static readonly string Site = Environment.GetEnvironmentVariable("SITE") ?? "http://127.0.0.1:8090";
		HttpClient client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
		/// <summary>
		/// "t" followed by a GUID in "N" form (32 hex digits, no hyphens) gives a folder name no
		/// other test or run shares; root.Substring(1) drops the leading slash to give the bare
		/// name.
		/// </summary>
		string root = "/t" + Guid.NewGuid().ToString("N");

		public SiteTests()
		{
			// This page is requested before any gallery call, so the session behind the cookie
			// exists when Gallery.ashx is reached.
			Assert.Contains("<textarea", Get("/UseMdb.aspx"));
			// mkdir at "/" answers with the new folder's full path, which must equal root.
			Assert.Equal(root, Call("mkdir", "/", "&name=" + root.Substring(1)));
		}

		public void Dispose()
		{
			client.Dispose();
		}

		HttpStatusCode Status(string url)
		{
			// Returns the status without checking it, for requests expected to fail; .Result
			// blocks until the response arrives.
			return client.GetAsync(Site + url).Result.StatusCode;
		}

		string Read(HttpResponseMessage response)
		{
			// Any status other than 200 fails the test here, so Get, Call and Upload all require
			// success.
			Assert.Equal(HttpStatusCode.OK, response.StatusCode);
			return response.Content.ReadAsStringAsync().Result;
		}

		string Get(string url)
		{
			return Read(client.GetAsync(Site + url).Result);
		}

		/// <summary>
		/// Builds the same URL as Call but returns only the status; path and more are appended as
		/// given, with no escaping.
		/// </summary>
		HttpStatusCode Fails(string call, string path, string more = "")
		{
			return Status("/Gallery.ashx?call=" + call + "&path=" + path + more);
		}

		string Call(string call, string path, string more = "")
		{
			return Get("/Gallery.ashx?call=" + call + "&path=" + path + more);
		}

		HttpResponseMessage Post(string dir, string name, string text)
		{
			MultipartFormDataContent form = new MultipartFormDataContent();
			// The text goes up as UTF-8 bytes in the form field "file", under the given file name.
			form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(text)), "file", name);
			return client.PostAsync(Site + "/Gallery.ashx?call=upload&path=" + dir, form).Result;
		}

		string Upload(string dir, string name, string text)
		{
			return Read(Post(dir, name, text));
		}

		// a files listing's lines: path, length, url
		static string[][] Files(string listing)
		{
			// Splits on newlines, dropping empty lines, then on single spaces, so a path holding a
			// space would split into extra fields; "/tX/a.txt 5 URL\n" gives one row ["/tX/a.txt",
			// "5", "URL"].
			return listing.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Split(' ')).ToArray();
		}

		[Fact]
		public void UseMdbShowsTheEditor()
		{
			Assert.Contains("id=\"Editor1\"", Get("/UseMdb.aspx"));
		}

		[Fact]
		public void DownFileAnswers404ForAMissingFile()
		{
			// 2147483647 is int.MaxValue, used as an id that no stored file is expected to have.
			Assert.Equal(HttpStatusCode.NotFound, Status("/DownFile.aspx?fileid=2147483647"));
		}

		[Fact]
		public void UploadReplaceAndDownloadAFile()
		{
			Assert.Equal(root + "/a.txt", Upload(root, "a.txt", "one"));
			// A second upload under the same name replaces the file: the listing still holds one
			// entry, and its length is 5, the byte count of "three".
			Assert.Equal(root + "/a.txt", Upload(root, "a.txt", "three"));
			string[][] files = Files(Call("files", root));
			Assert.Single(files);
			Assert.Equal(new[] { root + "/a.txt", "5" }, files[0].Take(2));
			Assert.Equal(files[0][2], Call("url", root + "/a.txt"));
			HttpResponseMessage download = client.GetAsync(Site + files[0][2]).Result;
			Assert.Equal("three", Read(download));
			// The download must carry the text/plain type and give the name through the filename*
			// parameter of Content-Disposition.
			Assert.Equal("text/plain", download.Content.Headers.ContentType.MediaType);
			Assert.Equal("a.txt", download.Content.Headers.ContentDisposition.FileNameStar);
		}

		[Fact]
		public void CreateListAndDeleteFolders()
		{
			Assert.Equal(root + "/a", Call("mkdir", root, "&name=a"));
			Call("mkdir", root, "&name=b");
			Call("mkdir", root + "/a", "&name=c");
			Upload(root + "/a/c", "x.txt", "x");
			string url = Files(Call("files", root + "/a/c"))[0][2];
			// Each line holds a child folder's path and its number of children: a has 1 (c), b has
			// 0, and every line ends with a newline.
			Assert.Equal(root + "/a 1\n" + root + "/b 0\n", Call("dirs", root));
			Assert.Equal(root + "/a/c 1\n", Call("dirs", root + "/a"));

			// Removing a also removes c and x.txt: listing the removed path gives an empty answer,
			// and the saved file URL now answers 404.
			Call("rmdir", root + "/a");
			Assert.Equal(root + "/b 0\n", Call("dirs", root));
			Assert.Equal("", Call("dirs", root + "/a"));
			Assert.Equal(HttpStatusCode.NotFound, Status(url));
		}

		[Fact]
		public void ListFilesByPattern()
		{
			Upload(root, "b.gif", "b");
			Upload(root, "a.gif", "a");
			Upload(root, "c.txt", "c");
			// Only the two .gif files match, listed by name even though b.gif was uploaded first.
			Assert.Equal(new[] { root + "/a.gif", root + "/b.gif" }, Files(Call("files", root, "&pattern=*.gif")).Select(file => file[0]));
			Assert.Equal(3, Files(Call("files", root)).Length);
		}

		[Fact]
		public void RenameAndMoveAFolderWithWhatIsInsideAndAFile()
		{
			Call("mkdir", root, "&name=a");
			Call("mkdir", root + "/a", "&name=b");
			Call("mkdir", root, "&name=m");
			Upload(root + "/a/b", "f.txt", "f");
			Assert.Equal(root + "/z", Call("renamedir", root + "/a", "&name=z"));
			// The move answers with the new path, target folder plus the folder's name, and the
			// subfolder b and its file go along.
			Assert.Equal(root + "/m/z", Call("movedir", root + "/z", "&target=" + root + "/m"));
			Assert.Equal(root + "/m 1\n", Call("dirs", root));
			Assert.Equal(root + "/m/z/b 1\n", Call("dirs", root + "/m/z"));

			Assert.Equal(root + "/m/z/b/g.txt", Call("rename", root + "/m/z/b/f.txt", "&name=g.txt"));
			Assert.Equal(root + "/g.txt", Call("move", root + "/m/z/b/g.txt", "&target=" + root));
			Assert.Equal("", Call("files", root + "/m/z/b"));
			// After the rename and the move, the file still serves its original content "f".
			Assert.Equal("f", Get(Files(Call("files", root))[0][2]));

			Call("rm", root + "/g.txt");
			Assert.Equal("", Call("files", root));
		}

		[Fact]
		public void ReadAFilesDataAndName()
		{
			Upload(root, "d.txt", "data");
			Assert.Equal("data", Call("data", root + "/d.txt"));
			Assert.Equal("d.txt", Call("name", root + "/d.txt"));
		}

		[Fact]
		public void PathRules()
		{
			Assert.Equal(root, Call("parent", root + "/a"));
			Assert.Equal("/", Call("parent", root));
			// The parent of "/" is the empty string.
			Assert.Equal("", Call("parent", "/"));
			Assert.Equal(root, Call("text", root + "/"));
			// The text call adds the missing leading slash and resolves the ".." parts:
			// "tX/a/b/../../c" becomes "/tX/c".
			Assert.Equal(root + "/c", Call("text", root.Substring(1) + "/a/b/../../c"));
			// A relative target is resolved against the given folder; a target starting with "/"
			// is returned as it is.
			Assert.Equal(root + "/b", Call("translate", root + "/a", "&target=../b"));
			Assert.Equal("/x", Call("translate", root + "/a", "&target=/x"));
		}

		[Fact]
		public void ErrorPaths()
		{
			// An upload or mkdir into a folder that does not exist, and a text call whose ".."
			// climbs above root, each answer 500.
			Assert.Equal(HttpStatusCode.InternalServerError, Post(root + "/none", "a.txt", "a").StatusCode);
			Assert.Equal(HttpStatusCode.InternalServerError, Fails("mkdir", root + "/none", "&name=a"));
			Assert.Equal(HttpStatusCode.InternalServerError, Fails("text", root + "/../x"));
			// The failed calls must leave root empty.
			Assert.Equal("", Call("dirs", root));
		}

		[Fact]
		public void CopyAFolderAndAFile()
		{
			Call("mkdir", root, "&name=s");
			Call("mkdir", root + "/s", "&name=sub");
			Call("mkdir", root, "&name=d");
			Upload(root + "/s", "a.txt", "A");
			Upload(root + "/s/sub", "b.txt", "B");
			Assert.Equal(root + "/d/s", Call("copydir", root + "/s", "&target=" + root + "/d"));
			Assert.Equal(root + "/d/a.txt", Call("copy", root + "/s/a.txt", "&target=" + root + "/d"));
			Assert.Equal(HttpStatusCode.InternalServerError, Fails("copy", root + "/s/a.txt", "&target=" + root + "/none"));

			// The source folder must keep its contents, and the copy must hold the same subfolder
			// and file data.
			foreach( string dir in new[] { root + "/s", root + "/d/s" } )
			{
				Assert.Equal(dir + "/sub 1\n", Call("dirs", dir));
				Assert.Equal("A", Get(Files(Call("files", dir))[0][2]));
				Assert.Equal("B", Get(Files(Call("files", dir + "/sub"))[0][2]));
			}
			Assert.Equal("A", Get(Files(Call("files", root + "/d"))[0][2]));
		}

		[Fact]
		public void FolderSize()
		{
			Call("mkdir", root, "&name=sub");
			// An empty subfolder counts 0 bytes.
			Assert.Equal("0", Call("size", root));
			double before = double.Parse(Call("size", "/"));
			Upload(root, "a.txt", "abc");
			Upload(root + "/sub", "b.txt", "abcde");
			// Size sums file bytes through subfolders: 3 for "abc" plus 5 for "abcde" gives 8.
			Assert.Equal("8", Call("size", root));
			// The size of "/" grows by the same 8.
			Assert.Equal(before + 8, double.Parse(Call("size", "/")));
		}
	}
}
