// Stand-in for the DevExpress tab control (DevExpress.XtraTab): Windows Forms tab control and pages.
using System;
using System.Windows.Forms;

namespace DevExpress.XtraTab
{
    public partial class XtraTabPage : TabPage
    {
        public XtraTabPage() { }
        public XtraTabPage(string text) : base(text) { }

        public bool PageVisible { get; set; } = true;
    }

    public partial class XtraTabControl : TabControl
    {
        public XtraTabPage SelectedTabPage
        {
            get => SelectedTab as XtraTabPage;
            set => SelectedTab = value;
        }
    }
}
