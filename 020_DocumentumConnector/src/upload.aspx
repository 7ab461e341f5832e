<%@ Page Language="C#" AutoEventWireup="true" Inherits="DocumentumConnector.Uploaders.Upload" %>
<%@ Register TagPrefix="Upload" Namespace="Brettle.Web.NeatUpload" Assembly="Brettle.Web.NeatUpload" %>
<html>
<body>
    <form id="Form1" runat="server" enctype="multipart/form-data">
        <Upload:InputFile id="File1" runat="server" />
        <Upload:InputFile id="File2" runat="server" />
        <Upload:InputFile id="File3" runat="server" />
        <Upload:InputFile id="File4" runat="server" />
        <Upload:InputFile id="File5" runat="server" />
        <Upload:InputFile id="File6" runat="server" />
        <Upload:InputFile id="File7" runat="server" />
        <Upload:InputFile id="File8" runat="server" />
        <Upload:InputFile id="File9" runat="server" />
        <Upload:InputFile id="File10" runat="server" />
        <Upload:InputFile id="Filedata" runat="server" />
        <asp:Label id="lblResults" runat="server" />
    </form>
</body>
</html>
