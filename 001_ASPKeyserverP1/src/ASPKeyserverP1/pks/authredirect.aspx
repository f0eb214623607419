<%@ Page Language="C#" Inherits="ASPKeyserverP1.pks.AuthRedirect" %>
