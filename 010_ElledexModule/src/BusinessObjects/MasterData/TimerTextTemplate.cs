/*
 * Persistent snippet type for timers with the same XAF metadata as TextTemplate, but as its own
 * class, so XAF lists its records in separate views apart from ordinary text snippets.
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
    [XafDisplayName("Timer Text Bausteine")]
    [ModelDefault("IsCloneable", "true")]
    [CreatableItem(false)]

    public class TimerTextTemplate : TextTemplateBase {
        public TimerTextTemplate(Session session) : base(session) {}

        /// <summary>
        /// Adds no initialisation of its own, so any defaults come from TextTemplateBase.
        /// </summary>
        public override void AfterConstruction() {
            base.AfterConstruction();
        }
    }
}
