<%@ Application Language="C#" %>
<script runat="server">
	// Mono's Page wraps an HttpException that a page throws (DownFile.aspx's 404) in a 500;
	// ASP.NET on Windows answers with the exception's own code, and so does the site here.
	void Application_Error(object sender, EventArgs e)
	{
		HttpException error = Server.GetLastError().InnerException as HttpException;
		if( error!=null )
		{
			Server.ClearError();
			Response.StatusCode = error.GetHttpCode();
		}
	}
</script>
