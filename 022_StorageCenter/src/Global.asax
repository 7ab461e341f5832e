<%@ Application Language="C#" Inherits="System.Web.HttpApplication" %>
