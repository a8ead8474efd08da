<%@ Page Language="C#" AutoEventWireup="false" Inherits="CustomFileProvider.AccessSample1.UseMdb" %>
<%@ Register TagPrefix="CE" Namespace="CuteEditor" Assembly="CuteEditor" %>
<html>
<head><title>CuteEditor with an Access file storage</title></head>
<body>
	<form runat="server">
		<CE:Editor id="Editor1" runat="server" />
	</form>
</body>
</html>
