// Stand-in for DevExpress XtraEditors message boxes (DevExpress.XtraEditors.XtraMessageBox): the answering hook of the stand-in.
using System;
using System.Windows.Forms;

namespace DevExpress.XtraEditors
{
    public static partial class XtraMessageBox
    {
        /// <summary>
        /// Hook of the stand-in for runs without a user (tests): when set, boxes with buttons are not shown and get this
        /// answer (text, caption -> result).
        /// </summary>
        public static Func<string, string, DialogResult> Answer { get; set; }
    }
}
