<%@ Control Language="C#" Inherits="ASPKeyserverP1.templates.Header" %>
<div class="header">
    <h1><a href="/">Security key server</a></h1>
    <asp:LinkButton ID="accountLabel" runat="server" CssClass="account" OnClick="accountLabel_Click" />
</div>
