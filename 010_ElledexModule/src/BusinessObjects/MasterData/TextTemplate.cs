/*
 * Persistent text snippet type that adds only XAF metadata to TextTemplateBase: navigation and
 * creation defaults, Name as display property, cloning allowed, hidden from the global New menu.
 */
using System.ComponentModel;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl.Xpo;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;
using DevExpress.Xpo;
using Elledex.Module.BusinessObjects.BaseObjects;

namespace Elledex.Module.BusinessObjects.MasterData {
    [DefaultClassOptions]
    [DefaultProperty("Name")]
    [ImageName("TextAnnotation")]
    [XafDisplayName("Text Bausteine")]
    [ModelDefault("IsCloneable", "true")]
    [CreatableItem(false)]

    public class TextTemplate : TextTemplateBase {
        public TextTemplate(Session session) : base(session) {}

        /// <summary>
        /// Only forwards to the base class, so any default values come from TextTemplateBase.
        /// </summary>
        public override void AfterConstruction() {
            base.AfterConstruction();
        }
    }
}
