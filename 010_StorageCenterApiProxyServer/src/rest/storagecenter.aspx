<%@ Page Language="C#" AutoEventWireup="true" Async="true" CodeBehind="storagecenter.aspx.cs" Inherits="StorageCenter.Api.Proxy.Server.rest.storagecenter" %>
