using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Win.Controllers.BaseControllers;
using Elledex.Extensions;
using System.Collections.Generic;

namespace Elledex.Module.Win.Controllers;

public class ContactProcessStartController : ProcessStartControllerBaseWin<Contact>
{
    /// <summary>
    /// Contacts read their own process start option from the global configuration instead of a
    /// shared default.
    /// </summary>
    protected override string GlobalConfigOption() => GlobalConfig.Instance.ProcessStartConfigContact;

    /// <summary>
    /// The placeholders of the command line: the contact's properties, then the current user's.
    /// </summary>
    protected override List<(string Name, string Value)> GetPropertiesList() => CurrentObject.GetPropertiesList();
}
