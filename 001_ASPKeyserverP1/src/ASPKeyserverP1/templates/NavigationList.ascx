<%@ Control Language="C#" Inherits="ASPKeyserverP1.templates.NavigationList" %>
