<%@ Control Language="C#" AutoEventWireup="false" %>
<%-- A static page of the shop (~/layout/pages; a template set may override it with a file of the same
     name in its folder). Shown as the mainbar of the page identifier "staticpage". --%>
<h1>About the sample shop</h1>
<p>A small sample shop.</p>
