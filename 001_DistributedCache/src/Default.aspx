<%@ Page Language="C#" CodeBehind="Default.aspx.cs" Inherits="DistributedCache._Default" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
