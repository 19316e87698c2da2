<%-- Sign-in stand-in: Login.aspx?usernum=N signs in user N of tbUser (no password); an unknown number signs nobody in. --%>
<%@ Page Language="C#" %>
<script runat="server">
    void Page_Load(object sender, EventArgs e)
    {
        int nUserNum;
        string strUserID = "";
        using (NorviviaGrid.CreateDBManager())
        {
            if (int.TryParse(Request["usernum"], out nUserNum)) strUserID = NorviviaGrid.GetUserPrivilege().GetUserIDByNum(nUserNum);
        }
        if (strUserID != "")
        {
            Session["usernum"] = nUserNum;
            Session["userid"] = strUserID;
        }
        lblUser.Text = strUserID == "" ? "nobody signed in" : "signed in: " + strUserID;
    }
</script>
<html><body><asp:Label ID="lblUser" runat="server" /></body></html>
