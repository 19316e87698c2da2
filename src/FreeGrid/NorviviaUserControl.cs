/*
 * Wraps an .ascx user control as a single document data control. YshAscxControl loads the control
 * by path, links it back to itself after creation and forwards document load, save and show hooks
 * to it. The loaded control must derive from NorviviaUserControl. Its SaveType decides whether
 * data flows through its own DoLoad and SetData or through the base class path.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using System.Web;
using System.Web.UI.HtmlControls;
using NorviviaCommon;
using NorviviaClassExt;
using NorviviaSM;

namespace FreeGrid
{
    public abstract class NorviviaUserControl:UserControl
    {
        private bool bEditable = false;

        private YshAscxControl cDataControl;

        public abstract void SetData(Object o);
        public abstract Object GetData();

        public YshAscxControl DataControl
        {
            get { return cDataControl; }
            set { cDataControl = value; }
        }

        public bool Editable
        {
            get { return bEditable; }
            set { bEditable = value; }
        }

        /// <summary>
        /// Returns the first child's ClientID, or this control's own ClientID when it has no
        /// children.
        /// </summary>
        public virtual string GetDomCtrlScript()
        {
            if( 0 == this.Controls.Count)
                return this.ClientID;
            else 
                return this.Controls[0].ClientID;
        }

        public virtual object GetDataContent()
        {
            return GetData();
        }

        /// <summary>
        /// These are empty default hooks. YshAscxControl forwards each document stage here, so
        /// subclasses override only what they need.
        /// </summary>
        public virtual void DoDocumentReadyLoad(NorviviaDocument doc)
        {
        }

        public virtual void DoReadyLoad(NorviviaDocument doc)
        {
        }
	    /// <summary>
	    /// The wrapper passes the returned object to SetData only under SaveType.eSelf; otherwise
	    /// the result is discarded.
	    /// </summary>
	    public virtual Object DoLoad(NorviviaDocument doc)
        {
            return null;
        }
        public virtual void DoDocumentLoadFinish(NorviviaDocument doc)
        {
        }

        public virtual void DoDocumentReadySave(NorviviaDocument doc)
        {
        }
        public virtual void DoSave(NorviviaDocument doc)
        {
        }
        public virtual void DoDocumentSaveFinish(NorviviaDocument doc)
        {
        }
        public virtual void DoInit()
        {
        }
	    public virtual void DoShow()
        {
        }
        /// <summary>
        /// The default eSelf routes loading through DoLoad and SetData.
        /// </summary>
        public virtual SaveType GetSaveType()
        {
            return SaveType.eSelf;
        }

        public virtual string GetShowScript()
        {
            return string.Empty;
        }
    }

    public class YshAscxControl:NorviviaSingleDataControl
    {
        string strTag = "";
        string strAscx= "";

        public YshAscxControl(string tagname, string ascxname)
        {
            strTag = tagname;
            strAscx = ascxname;
        }

        /// <summary>
        /// Null before the web control exists, or when the loaded control does not derive from
        /// NorviviaUserControl.
        /// </summary>
        private NorviviaUserControl GetInnerControl()
        {
            return GetWebControl() as NorviviaUserControl;
        }

        public override string GetDomCtrlScript()
        {
            return GetInnerControl().GetDomCtrlScript();
        }

        /// <summary>
        /// Without an inner control this reports ePage, so SetData keeps only the base copy.
        /// </summary>
        public override SaveType GetSaveType()
        {
            NorviviaUserControl uc = GetInnerControl();
            if (null == uc)
                return SaveType.ePage;
            return uc.GetSaveType();
        }

        /// <summary>
        /// The base always stores the value; only under ePage is it also pushed to the inner
        /// control.
        /// </summary>
        public override void SetData(Object o)
        {
            base.SetData(o);
            if (GetSaveType() == SaveType.ePage && GetInnerControl() != null)
            {
                GetInnerControl().SetData(o);
            }
        }

        public override void DoDocumentReadyLoad(NorviviaDocument doc)
        {
            GetInnerControl().DoDocumentReadyLoad(doc);
        }

	    /// <summary>
	    /// The inner DoLoad runs in both modes. Under ePage its result is ignored and base.DoLoad
	    /// does the loading.
	    /// </summary>
	    public override void DoLoad(NorviviaDocument doc)
        {
            NorviviaUserControl uc = GetInnerControl();
            Object o =uc.DoLoad(doc);
            if( GetSaveType() == SaveType.eSelf )
                uc.SetData(o);
            else
                base.DoLoad(doc);
        }
        public override void DoDocumentLoadFinish(NorviviaDocument doc)
        {
            GetInnerControl().DoDocumentLoadFinish(doc);
        }

        public override void DoDocumentReadySave(NorviviaDocument doc)
        {
            if( GetInnerControl() != null )
                GetInnerControl().DoDocumentReadySave(doc);
        }
        public override void DoSave(NorviviaDocument doc)
        {
            if (GetInnerControl() != null)
                GetInnerControl().DoSave(doc);
        }
        public override void DoDocumentSaveFinish(NorviviaDocument doc)
        {
            if (GetInnerControl() != null)
                GetInnerControl().DoDocumentSaveFinish(doc);
        }

        public  override string GetTag( )
        {
            return strTag;
        }
        protected override object GetEditWebCtrlData()
        {
            if( GetInnerControl() != null )
                return GetInnerControl().GetData();
            return base.GetData();
        }

        public override object GetDataContent()
        {
            if(GetInnerControl() != null )
                return GetInnerControl().GetDataContent();
            return base.GetDataContent();
        }

        /// <summary>
        /// Edit and read-only modes load the same .ascx. The inner control tells them apart through
        /// the Editable flag set in CreateWebEnd.
        /// </summary>
        protected override Control CreateEditWebCtrl(System.Web.UI.Page p)
        {       
            return p.LoadControl(strAscx);
        }

        protected override Control CreateReadonlyWebCtrl(Page p)
        {
            return p.LoadControl(strAscx);
        }

        /// <summary>
        /// The base call runs first so GetInnerControl can find the loaded control. DataControl and
        /// Editable are set before DoInit so initialisation can use them.
        /// </summary>
        protected override void CreateWebEnd()
        {
            base.CreateWebEnd();
            GetInnerControl().DataControl = this;
            GetInnerControl().Editable= Editable ;
            GetInnerControl().DoInit();
        }

	    /// <summary>
	    /// Display is left entirely to the inner control's DoShow; the base implementation is not
	    /// called.
	    /// </summary>
	    public override void ShowWebControl()
        {
            GetInnerControl().DoShow();
        }

        public override string GetShowScript()
        {
            return GetInnerControl().GetShowScript();
        }


   }
}
