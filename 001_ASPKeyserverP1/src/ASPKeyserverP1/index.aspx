<%@ Page Language="C#" Inherits="ASPKeyserverP1.index" %>
<%@ Register TagPrefix="ks" TagName="Header" Src="~/templates/Header.ascx" %>
<%@ Register TagPrefix="ks" TagName="Navigation" Src="~/templates/Navigation.ascx" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Security key server</title>
</head>
<body>
    <form id="form1" runat="server">
        <ks:Header ID="Header" runat="server" />
        <ks:Navigation ID="Navigation" runat="server" />
        <asp:MultiView ID="MultiViewMainContent" runat="server" ActiveViewIndex="0">
            <asp:View ID="viewSearch" runat="server">
                <asp:TextBox ID="TextBoxSearch" runat="server" />
                <asp:Button ID="ButtonDoSearch" runat="server" Text="Search" OnClick="SubmitSearch" />
                <asp:RadioButtonList ID="RadioButtonListSearchType" runat="server">
                    <asp:ListItem Text="Short" Selected="True" />
                    <asp:ListItem Text="Verbose" />
                </asp:RadioButtonList>
                <asp:CheckBox ID="CheckBoxSearchExact" runat="server" Text="Exact match" />
                <asp:Button ID="ButtonSearchAll" runat="server" Text="Search all" OnClick="ButtonSearchAll_Click" />
                <asp:LinkButton ID="LinkButtonLogin" runat="server" Text="Sign in" OnClick="accountLabel_Click" />
            </asp:View>
            <asp:View ID="viewUpload" runat="server">
                <asp:Label ID="LabelImportResult" runat="server" Visible="false" />
                <asp:TextBox ID="TextBoxKeyText" runat="server" TextMode="MultiLine" Rows="20" Columns="70" />
                <asp:Button ID="ButtonUpload" runat="server" Text="Upload" OnClick="ButtonUpload_Click" />
            </asp:View>
        </asp:MultiView>
    </form>
</body>
</html>
