<%@ Page Language="C#" Inherits="ASPKeyserverP1.pks.IndexHelper" %>
<%@ Register TagPrefix="ks" TagName="Header" Src="~/templates/Header.ascx" %>
<%@ Register TagPrefix="ks" TagName="Navigation" Src="~/templates/Navigation.ascx" %>
<%@ Register TagPrefix="ks" TagName="KeyTable" Src="~/pks/KeyTable.ascx" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Search results</title>
</head>
<body>
    <form id="form1" runat="server">
        <ks:Header ID="Header" runat="server" />
        <ks:Navigation ID="Navigation" runat="server" />
        <asp:Panel ID="PanelSettings" runat="server">
            <a href="/settings.aspx">Settings</a>
        </asp:Panel>
        <asp:Label ID="Legend" runat="server" />
        <ks:KeyTable ID="_KeyTable" runat="server" />
    </form>
</body>
</html>
