<%@ Page Language="C#" Inherits="CompressorDemo.Default" %>
<!DOCTYPE html>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
