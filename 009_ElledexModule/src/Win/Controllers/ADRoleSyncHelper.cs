/*
 * Declares three non-persistent XAF domain components used as view models: a read-only set of
 * multi-line text fields, a login form with a masked password and a current-user option, and a
 * read-only per-user row of added and removed roles with a count. They carry no logic of their
 * own. The attributes only shape how XAF editors display each property.
 */
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;
using DevExpress.Persistent.Base;

namespace Elledex.Module.Win.Controllers
{
    /// <summary>
    /// Every property is an unlimited-length text field (FieldSize -1) that is set read-only in the
    /// model. RowCount sets how many text rows the memo editor shows, for example 20 for the user
    /// and group lists and 10 for the last two.
    /// </summary>
    [DomainComponent]
    public class ADRoleDebugView
    {
        [FieldSize(-1)]
        [ModelDefault("AllowEdit", "false")]
        public string RootGruppeInfo { get; set; }

        [FieldSize(-1)]
        [ModelDefault("AllowEdit", "false")]
        [ModelDefault("RowCount", "20")]
        public string ErkannteBenutzer { get; set; }

        [FieldSize(-1)]
        [ModelDefault("AllowEdit", "false")]
        [ModelDefault("RowCount", "15")]
        public string DebugInfo { get; set; }

        // Statistik
        [FieldSize(-1)]
        [ModelDefault("AllowEdit", "false")]
        public string GesamtStatistik { get; set; }

        // Diagnose-Felder
        [FieldSize(-1)]
        [ModelDefault("AllowEdit", "false")]
        [ModelDefault("RowCount", "20")]
        public string AlleGefundenenGruppen { get; set; }

        [FieldSize(-1)]
        [ModelDefault("AllowEdit", "false")]
        [ModelDefault("RowCount", "20")]
        public string AlleAusgelesenenRollen { get; set; }

        [FieldSize(-1)]
        [ModelDefault("AllowEdit", "false")]
        [ModelDefault("RowCount", "15")]
        public string RollenInElledex { get; set; }

        // Diagnose-Felder
        [FieldSize(-1)]
        [ModelDefault("AllowEdit", "false")]
        [ModelDefault("RowCount", "15")]
        public string UpdatefaehigeRollen { get; set; }

        [FieldSize(-1)]
        [ModelDefault("AllowEdit", "false")]
        [ModelDefault("RowCount", "10")]
        public string GeschuetzteRollen { get; set; }

        [FieldSize(-1)]
        [ModelDefault("AllowEdit", "false")]
        [ModelDefault("RowCount", "10")]
        public string NichtExistierendeRollen { get; set; }
    }

    /// <summary>
    /// This is an editable input object. UseCurrentWindowsUser starts as true, so a new instance
    /// defaults to that option while Domain, Username, Password and GroupName start as null.
    /// </summary>
    [DomainComponent]
    public class ADCredentialObject {
        public string Domain { get; set; }
        public string Username { get; set; }

        /// <summary>
        /// The password editor alias and the IsPassword flag make the UI mask the typed value. The
        /// property itself still holds an ordinary string.
        /// </summary>
        [EditorAlias("PasswordPropertyEditor")]
        [ModelDefault("IsPassword", "true")]
        public string Password { get; set; }

        public string GroupName { get; set; }

        public bool UseCurrentWindowsUser { get; set; } = true;
    }

    /// <summary>
    /// This is a read-only display row. NewRoles and RemovedRoles are three-line text fields.
    /// </summary>
    [DomainComponent]
    public class RoleChangePreview
    {
        [FieldSize(255)]
        [ModelDefault("AllowEdit", "false")]
        public string UserName { get; set; }

        [FieldSize(255)]
        [ModelDefault("AllowEdit", "false")]
        public string DisplayName { get; set; }

        [FieldSize(-1)]
        [ModelDefault("AllowEdit", "false")]
        [ModelDefault("RowCount", "3")]
        public string NewRoles { get; set; }

        [FieldSize(-1)]
        [ModelDefault("AllowEdit", "false")]
        [ModelDefault("RowCount", "3")]
        public string RemovedRoles { get; set; }

        /// <summary>
        /// The N0 format shows the count as a whole number with group separators, for example 1234
        /// as 1,234 in an English culture.
        /// </summary>
        [ModelDefault("AllowEdit", "false")]
        [ModelDefault("DisplayFormat", "{0:N0}")]
        public int ChangeCount { get; set; }
    }

}
