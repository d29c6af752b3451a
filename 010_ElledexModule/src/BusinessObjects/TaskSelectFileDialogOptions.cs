/*
 * Non-persistent dialog options built on FilePathOptions. They can carry a criteria string, given
 * only through the constructor and read back through GetTaskCriteria, plus a hidden suggested
 * contact Oid and a flag for whether that suggestion is unique. All three values are set and read
 * by calling code.
 */
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;
using DevExpress.Persistent.Base;
using System;
using System.ComponentModel;

namespace Elledex.Module.BusinessObjects
{
    [DomainComponent, XafDisplayName("Datei Zuordnung")]
    [ImageName("DocumentProperties")]
    public class TaskSelectFileDialogOptions : FilePathOptions
    {
        private string taskCriteria;

        /// <summary>
        /// The parameterless constructor leaves the criteria null.
        /// </summary>
        public TaskSelectFileDialogOptions()
        {
        }

        public TaskSelectFileDialogOptions(string criteria)
        {
            taskCriteria = criteria;
        }
        public string GetTaskCriteria()
        { return taskCriteria; }

        [Browsable(false)]
        public System.Guid SuggestedContactOid { get; set; }

        [Browsable(false)]
        public bool SuggestedContactIsUnique { get; set; }
    }
}
