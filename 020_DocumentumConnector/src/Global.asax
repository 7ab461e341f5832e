<%@ Application Codebehind="Global.asax.cs" Inherits="DocumentumConnector.WebApiApplication" Language="C#" %>
