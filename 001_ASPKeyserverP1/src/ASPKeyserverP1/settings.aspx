<%@ Page Language="C#" Inherits="ASPKeyserverP1.templates.Settings" %>
<%@ Register TagPrefix="ks" TagName="Header" Src="~/templates/Header.ascx" %>
<%@ Register TagPrefix="ks" TagName="Navigation" Src="~/templates/Navigation.ascx" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Settings</title>
</head>
<body>
    <form id="form1" runat="server">
        <ks:Header ID="Header" runat="server" />
        <ks:Navigation ID="Navigation" runat="server" />
        <asp:Panel ID="PanelSettings" runat="server">
            <p>Administrators (role): <asp:TextBox ID="TextBoxAdminGroup" runat="server" /></p>
            <p>Upload: <asp:DropDownList ID="DropDownListMayUpload" runat="server" /></p>
            <p>Delete: <asp:DropDownList ID="DropDownListMayDelete" runat="server" /></p>
            <p>Download: <asp:DropDownList ID="DropDownListMayDownload" runat="server" /></p>
            <asp:Button ID="ButtonSubmitAuthSettings" runat="server" Text="Save" OnClick="ButtonSubmitAuthSettings_Click" />
        </asp:Panel>
    </form>
</body>
</html>
