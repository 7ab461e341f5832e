<%@ Application Codebehind="Global.asax.cs" Inherits="NetworkShareConnector.WebApiApplication" Language="C#" %>
