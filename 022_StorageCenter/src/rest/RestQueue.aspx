<%@ Page Language="C#" Async="true" AutoEventWireup="true" Inherits="StorageCenter.rest.RestQueue" %>
