<%@ Page language="c#" Codebehind="WebForm1.aspx.cs" AutoEventWireup="false" Inherits="CommandWizard.WebForm1" %>
<html>
<body>
<form id="Form1" method="post" runat="server">
<asp:TextBox id="TextBox1" runat="server" TextMode="MultiLine" Rows="30" Columns="100"></asp:TextBox>
</form>
</body>
</html>
