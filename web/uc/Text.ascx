<%@ Control Language="C#" Inherits="FreeGrid.NorviviaUserControl" %><asp:TextBox ID="txt" runat="server" />
<script runat="server">
    public override void SetData(object o)
    {
        txt.Text = null == o ? "" : o.ToString();
    }

    public override object GetData()
    {
        return txt.Text;
    }

    public override FreeGrid.SaveType GetSaveType()
    {
        return FreeGrid.SaveType.ePage;
    }

    public override void DoInit()
    {
        txt.ReadOnly = !Editable;
    }
</script>
