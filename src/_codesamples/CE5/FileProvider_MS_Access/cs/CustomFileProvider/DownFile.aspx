<%@ Page Language="C#" AutoEventWireup="false" Inherits="CustomFileProvider.AccessSample1.DownFile" %>
