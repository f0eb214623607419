<%@ Control Language="C#" Inherits="ASPKeyserverP1.templates.Navigation" %>
<%@ Register TagPrefix="ks" TagName="NavigationList" Src="~/templates/NavigationList.ascx" %>
<div class="navigation">
    <ks:NavigationList ID="ProtectedNavList" runat="server" />
</div>
