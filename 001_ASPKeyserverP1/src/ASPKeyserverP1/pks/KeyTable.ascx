<%@ Control Language="C#" Inherits="ASPKeyserverP1.pks.KeyTable" %>
<asp:Table ID="ActualKeyTable" runat="server" CssClass="keytable" />
