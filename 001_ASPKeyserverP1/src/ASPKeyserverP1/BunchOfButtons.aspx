<%@ Page Language="C#" Inherits="ASPKeyserverP1.BunchOfButtons" %>
<%@ Register TagPrefix="ks" TagName="Header" Src="~/templates/Header.ascx" %>
<%@ Register TagPrefix="ks" TagName="Navigation" Src="~/templates/Navigation.ascx" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Maintenance</title>
</head>
<body>
    <form id="form1" runat="server">
        <ks:Header ID="Header" runat="server" />
        <ks:Navigation ID="Navigation" runat="server" />
        <asp:Button ID="ClearKeys" runat="server" Text="Clear all keys" OnClick="ClearKeys_Click" />
    </form>
</body>
</html>
