<%@ Application Codebehind="Global.asax.cs" Inherits="StorageCenter.Api.Proxy.Server.WebApiApplication" Language="C#" %>
