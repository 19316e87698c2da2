<%@ Application Language="C#" %>
<script runat="server">
    void Application_Start(object sender, EventArgs e)
    {
        FreeGrid.NorviviaControl.Register("norvivia_dialog", () => new FreeGrid.NorviviaDialog());
        FreeGrid.NorviviaControl.Register("relatefields", () => new FreeGrid.NorviviaRelateFields());
        FreeGrid.NorviviaControl.Register("text", () => new FreeGrid.YshAscxControl("text", "~/uc/Text.ascx"));
    }
</script>
