/*
 * Validates every candidate object, because NeedToValidateObject returns true whatever the object
 * space or target.
 */
namespace ValidateHighlight.Module;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Validation;

public class ImmediateValidationTargetObjectsSelector : ValidationTargetObjectSelector
{
    protected override bool NeedToValidateObject(IObjectSpace objectSpace, object targetObject)
    {
        return true;
    }
}
