<%@ Application Codebehind="Global.asax.cs" Inherits="SharePointConnector.WebApiApplication" Language="C#" %>
