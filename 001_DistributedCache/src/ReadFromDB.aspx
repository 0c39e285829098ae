<%@ Page Language="C#" CodeBehind="ReadFromDB.aspx.cs" Inherits="DistributedCache.ReadFromDB" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
