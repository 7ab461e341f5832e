<%@ Page Language="C#" AutoEventWireup="true" Inherits="NetworkShareConnector.Uploaders.upload_streaming_2" %>
<%@ Register TagPrefix="Upload" Namespace="Brettle.Web.NeatUpload" Assembly="Brettle.Web.NeatUpload" %>
<html>
<body>
    <form id="form1" runat="server" enctype="multipart/form-data">
        <Upload:InputFile id="Filedata" runat="server" />
    </form>
</body>
</html>
