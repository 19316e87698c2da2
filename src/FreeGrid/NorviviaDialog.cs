/*
 * Renders a dialog element as a static-id panel. Once the page is built, it registers the dialog
 * scripts and a startup script that turns the panel into a yshdialog using the element's
 * attributes. CreateWebEnd uses the page stored by CreateWebSelf, so it relies on that having run
 * first.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using NorviviaClassExt;
using GardetorUsing;
using WebUsing;
using DBAdapte;


namespace FreeGrid
{
    /// <summary>
    /// 对话框元素
    /// </summary>
    public class NorviviaDialog : NorviviaControl
    {
        public override string GetTag()
        {
            return "norvivia_dialog";
        }

        Page page;
        protected override System.Web.UI.Control CreateWebSelf(Page p)
        {
            page = p;
            Panel webDialog = new Panel();
            webDialog.ClientIDMode = ClientIDMode.Static;
            webDialog.ID = this.ClientID;
            webDialog.CssClass = "dialog-content";
            webDialog.Attributes["t"] = "norvivia_dialog";
            
            return webDialog;
        }

        #region 页面生成后

        protected override void CreateWebEnd()
        {
            base.CreateWebEnd();

            //资源包信息
            ClientHelper.RegisterFileScript(this.page, "/conn/jsfile/norvivia-extend.js");
            ClientHelper.RegisterFileScript(this.page, "/conn/jsfile/norvivia-dialog.js");

            // Missing script attributes become empty strings, but title, width and height are read
            // without a check and must be present.
            string strDrag = !this.dictAttribute.ContainsKey("drag-script") ? 
                string.Empty : dictAttribute["drag-script"];
            string strOpen = !this.dictAttribute.ContainsKey("open-script") ?
                string.Empty : dictAttribute["open-script"];
            string strClose = !this.dictAttribute.ContainsKey("close-script") ?
                string.Empty : dictAttribute["close-script"];

            // An absent isDraggable means false, and a present value must parse as true or false.
            // The bool is written into the script as the quoted text True or False.
            bool bDraggable = this.dictAttribute.ContainsKey("isDraggable") 
                 && bool.Parse(this.dictAttribute["isDraggable"]);

            string strScript = "<script type='text/javascript'>";
            strScript +=
                "$('#" + ClientID + "')"
                + ".yshdialog({ "
                + "title: '" + this.dictAttribute["title"] + "', "
                + "width: '" + this.dictAttribute["width"] + "', "
                + "height: '" + this.dictAttribute["height"] + "',"
                + "isDraggable: '" + bDraggable + "',"
                + "dragjs:'" + strDrag + "', closejs:'" + strClose + "' ,openjs:'" + strOpen + "' });";
            strScript += "</script>";

            // The registration is keyed by the control's ClientID, so a second registration with
            // the same key for this page type is ignored.
            page.ClientScript.RegisterStartupScript(page.GetType(), this.ClientID, strScript);
        }
        #endregion
    }
}
