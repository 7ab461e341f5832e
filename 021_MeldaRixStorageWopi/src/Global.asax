<%@ Application Codebehind="Global.asax.cs" Inherits="MeldaRix.Storage.Wopi.WebApiApplication" Language="C#" %>
