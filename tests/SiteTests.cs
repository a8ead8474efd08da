// Drives the site as it runs: UseMdb.aspx and DownFile.aspx.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Xunit;

namespace CustomFileProvider.Tests
{
	public class SiteTests : IDisposable
	{
		static readonly string Site = Environment.GetEnvironmentVariable("SITE") ?? "http://127.0.0.1:8090";
		HttpClient client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });

		public void Dispose()
		{
			client.Dispose();
		}

		HttpStatusCode Status(string url)
		{
			return client.GetAsync(Site + url).Result.StatusCode;
		}

		string Read(HttpResponseMessage response)
		{
			Assert.Equal(HttpStatusCode.OK, response.StatusCode);
			return response.Content.ReadAsStringAsync().Result;
		}

		string Get(string url)
		{
			return Read(client.GetAsync(Site + url).Result);
		}

		[Fact]
		public void UseMdbShowsTheEditor()
		{
			Assert.Contains("id=\"Editor1\"", Get("/UseMdb.aspx"));
		}

		[Fact]
		public void DownFileAnswers404ForAMissingFile()
		{
			Assert.Equal(HttpStatusCode.NotFound, Status("/DownFile.aspx?fileid=2147483647"));
		}
	}
}
