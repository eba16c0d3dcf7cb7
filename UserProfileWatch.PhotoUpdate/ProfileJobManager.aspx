<%@ Page Language="C#" Inherits="WelroNix.SharePoint.UserProfileWatch.ProfileJobManager" %>
<html>
<body>
<form runat="server">
<asp:Literal ID="ErrorMessageLiteral" runat="server" />
<p>Job enabled
<asp:RadioButtonList ID="JobStatusList" runat="server"><asp:ListItem Value="True" /><asp:ListItem Value="False" /></asp:RadioButtonList></p>
<p>Profile fields <asp:TextBox ID="UPSyncFields" runat="server" /></p>
<p>Interval in minutes
<asp:DropDownList ID="IntervalMinutesDropDownList" runat="server"><asp:ListItem Value="5" /><asp:ListItem Value="15" /><asp:ListItem Value="30" /><asp:ListItem Value="60" /></asp:DropDownList></p>
<asp:Button ID="SetTimerJobsButton" runat="server" Text="Save" OnClick="SetTimerJobsButton_OnClick" />
</form>
</body>
</html>
