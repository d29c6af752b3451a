namespace Elledex.Mapi
{
    /// <summary>
    /// Purpose of a mail the mail worker prepares; it decides the recipients (see MailSender and
    /// BOExtensions.CreateStatusMail) and the queue (faxes wait for their confirmation).
    /// </summary>
    public enum MailType
    {
        Unknown = 0,
        /// <summary>New mail, reply or forward; a new mail is addressed to the task's contact.</summary>
        Email,
        /// <summary>Fax to the contact's business fax number.</summary>
        Fax,
        /// <summary>SMS to the contact's mobile number.</summary>
        SMS2Contact,
        IncomingFaxConfirmation,
        HelpRequest,
        /// <summary>Status mail to the task's assignee ("Aktualisierung").</summary>
        StatusMailToMitarbeiter,
        StatusMailToMitarbeiterWannVone,
        /// <summary>Status mail to the task's creator when the task is completed ("Erledigt").</summary>
        StatusMailErledigungToMain,
        /// <summary>Status mail to the new assignee ("Zuständig").</summary>
        GetTaskToUser,
        StatusMailToErsteller,
        StatusMailToVerteilerExtern,
        StatusMailToVerteilerIntern,
        Mail2Distributor,
        Mail2DistributorIntern,
        Mail2SachBearbeiter,
        Mail2Technician,
    }
}
