<%@ Page Language="C#" Inherits="ASPKeyserverP1.pks.Details" %>
<%@ Register TagPrefix="ks" TagName="Header" Src="~/templates/Header.ascx" %>
<%@ Register TagPrefix="ks" TagName="Navigation" Src="~/templates/Navigation.ascx" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Key details</title>
</head>
<body>
    <form id="form1" runat="server">
        <ks:Header ID="Header" runat="server" />
        <ks:Navigation ID="Navigation" runat="server" />
        <asp:Panel ID="PanelSettings" runat="server" Visible="false">
            <a href="/settings.aspx">Settings</a>
        </asp:Panel>
        <a href="<%= BackToSearchURL %>">Back</a>
        <table>
            <tr><th>Primary user</th><td><asp:Label ID="PrimaryUser" runat="server" /></td></tr>
            <tr><th>Fingerprint</th><td><asp:Label ID="Fingerprint" runat="server" /></td></tr>
            <tr><th>Created</th><td><asp:Label ID="CreateDate" runat="server" /></td></tr>
            <tr><th>Expires</th><td><asp:Label ID="ExpireDate" runat="server" /></td></tr>
        </table>
        <asp:Table ID="UidTable" runat="server" CssClass="keytable" />
        <asp:Button ID="DownloadButton" runat="server" Text="Download" OnClick="DownloadButton_Click" />
        <asp:Button ID="DeleteButton" runat="server" Text="Delete" OnClick="DeleteButton_Click" />
    </form>
</body>
</html>
