using System.Threading.Tasks;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Updating;
using DevExpress.ExpressApp.Xpo;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Services;
using Elledex.Phone.Module.Win.DatabaseUpdate;
using Elledex.Phone.Module.Win.Telephony;

namespace Elledex.Phone.Module.Win;

public sealed class PhoneModule : ModuleBase
{
    /// <summary>
    /// Tags are matched against this prefix without regard to case, as in
    /// "incomingCall:&lt;oid&gt;".
    /// </summary>
    public const string ProtocolName_InComingCall = "incomingCall";

    public PhoneModule()
    {
        RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.SystemModule.SystemModule));
        // Both modules are loaded before this one, so their types and controllers are available
        // here.
        RequiredModuleTypes.Add(typeof(Elledex.Module.Win.ElledexWindowsFormsModule));
    }

    public override IEnumerable<ModuleUpdater> GetModuleUpdaters(IObjectSpace objectSpace, Version versionFromDB)
    {
        // Exactly one updater, which gets the version stored in the database.
        return new[] { new Updater(objectSpace, versionFromDB) };
    }

    public override void Setup(XafApplication application)
    {
        base.Setup(application);
    }

    public override void CustomizeTypesInfo(ITypesInfo typesInfo)
    {
        base.CustomizeTypesInfo(typesInfo);
        CalculatedPersistentAliasHelper.CustomizeTypesInfo(typesInfo);
    }
}

/// <summary>Telefon-Dienst-Implementierung: delegiert das Wählen an den <see cref="Elledex.Module.Win.Controllers.PhoneProviderController"/>.</summary>
public sealed class PhoneDialService : IPhoneDialService
{
    /// <summary>Wählt die Nummer über <see cref="Elledex.Module.Win.Controllers.PhoneProviderController.DialAsync"/>.</summary>
    public Task<bool> DialAsync(string number) => Elledex.Module.Win.Controllers.PhoneProviderController.DialAsync(number);
}

/// <summary>Erweiterungen für Views: Auswertung des View-Tags eingehender Anrufe.</summary>
public static class ViewExtensions
{
    /// <summary>
    ///     Oid des Anrufers aus einem View-Tag mit dem Präfix <c>incomingCall</c> (Oid nach dem ersten <c>:</c>);
    ///     ein fremdes oder fehlendes Tag liefert null.
    /// </summary>
    public static Guid? GetIncomingCallOidFromTag(this View view)
    {
        // A null view, a tag that is not a string, or another prefix all return null without
        // parsing.
        if (view?.Tag is not string tag || !tag.StartsWith(PhoneModule.ProtocolName_InComingCall, StringComparison.OrdinalIgnoreCase))
            return null;
        // The text after ":" must parse as a Guid. Otherwise the result is null.
        return Guid.TryParse(tag.GetAfter(":"), out Guid oid) ? oid : null;
    }
}
