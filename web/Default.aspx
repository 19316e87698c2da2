<%@ Page Language="C#" %>
<script runat="server">
    FreeGrid.NorviviaDocument doc = new FreeGrid.NorviviaDocument(null);
    DBAdapte.DBAdapterManager db = null;

    void Page_Load(object sender, EventArgs e)
    {
        db = NorviviaGrid.CreateDBManager();
        try
        {
            if (!NorviviaGrid.LoadForDisplay(typeof(NorviviaGrid), phGrid, Request["f"], doc, null, null, null, true))
            {
                lblMsg.Text = "您没有访问此页面的权限";
                btnSave.Visible = btnDelete.Visible = false;
            }
        }
        catch (Exception ex)
        {
            lblMsg.Text = GardetorUsing.ExceptHelper.GetErrMsg(ex);
            btnSave.Visible = btnDelete.Visible = false;
        }
    }

    void Page_Unload(object sender, EventArgs e)
    {
        if (null != db) db.Dispose();
    }

    void Run(Action fDo, string strDone)
    {
        try
        {
            fDo();
            lblMsg.Text = strDone + " ID:" + NorviviaClassExt.ClassExt.GetValue(doc.GetRequestInit(), doc.GetMainRequestID(), "");
        }
        catch (Exception ex)
        {
            lblMsg.Text = GardetorUsing.ExceptHelper.GetErrMsg(ex);
        }
    }

    void Save_Click(object sender, EventArgs e)
    {
        Run(() => doc.Save(true), "已保存");
    }

    void Delete_Click(object sender, EventArgs e)
    {
        Run(() => doc.Delete(true), "已删除");
    }
</script>
<html>
<head runat="server"><title>FreeGrid</title></head>
<body>
    <form runat="server">
        <p><asp:Label ID="lblMsg" runat="server" /></p>
        <asp:PlaceHolder ID="phGrid" runat="server" />
        <asp:Button ID="btnSave" runat="server" Text="Save" OnClick="Save_Click" />
        <asp:Button ID="btnDelete" runat="server" Text="Delete" OnClick="Delete_Click" />
    </form>
</body>
</html>
