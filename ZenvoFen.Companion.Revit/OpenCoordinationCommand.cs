/*
 * A Revit ribbon command opens the companion window through the instance in
 * CoordinationApplication.Current. Any exception becomes Result.Failed, with its text in message.
 * OpenCoordinationAvailability keeps the command enabled in every context.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace ZenvoFen.Companion.Revit;

[Transaction(TransactionMode.Manual)]
public sealed class OpenCoordinationCommand : IExternalCommand
{
    public Result Execute(
        ExternalCommandData commandData,
        ref string message,
        Autodesk.Revit.DB.ElementSet elements)
    {
        try
        {
            if (CoordinationApplication.Current is null)
                throw new InvalidOperationException(
                    "Momentum Companion is not ready in this Revit session. Restart Revit and try again.");
            CoordinationApplication.Current.ShowCompanion();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // Revit shows this text to the user when the command returns Failed.
            message = ex.Message;
            return Result.Failed;
        }
    }
}

public sealed class OpenCoordinationAvailability : IExternalCommandAvailability
{
    public bool IsCommandAvailable(UIApplication applicationData, Autodesk.Revit.DB.CategorySet selectedCategories)
        => true;
}
