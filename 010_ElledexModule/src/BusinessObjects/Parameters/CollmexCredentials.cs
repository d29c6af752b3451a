/*
 * Holds a customer ID, username and password as an XAF domain component captioned by CustomerId,
 * with a masked password editor and a fresh GUID string as its hidden key.
 */
using System.ComponentModel;
using DevExpress.ExpressApp.Data;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;

namespace Elledex.Module.BusinessObjects.Parameters;

[DomainComponent]
[DefaultProperty(nameof(CustomerId))]
public class CollmexCredentials
{
    [FieldSize(255)]
    public string CustomerId { get; set; }
    [FieldSize(255)]
    public string Username { get; set; }
    [FieldSize(255)]
    [ModelDefault("IsPassword", "True")]
    public string Password { get; set; }
    [Key]
    [Browsable(false)]
    public string Key { get; set; } = Guid.NewGuid().ToString();
}
