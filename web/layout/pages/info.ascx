<%@ Control Language="C#" AutoEventWireup="false" %>
<%-- A static page of the shop (~/layout/pages; a template set may override it with a file of the same
     name in its folder). Shown as the mainbar of the page identifier "staticpage" (?action=ShowPage&formtemplate=info.ascx).
     A custom page: under CSPSETTING CustomPages its inline script gets the request's nonce in the
     processed copy info.processed.ascx that the shop makes and serves. --%>
<h1>About the sample shop</h1>
<p>A small sample shop.</p>
<script>document.documentElement.className += ' info';</script>
