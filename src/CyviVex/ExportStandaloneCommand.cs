using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System.Windows.Interop;

namespace CyviVex
{
    /// <summary>
    /// Opens the standalone export dialog; unlike ExportCommand it needs no BrilaTo app.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    class ExportStandaloneCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData,
                          ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            var uiApplication = commandData.Application;
            var document = uiApplication.ActiveUIDocument.Document;

            var exportWindow = new ExportStandalone(document,
                uiApplication.ActiveAddInId.GetGUID().ToString());

            // Outside a 3D view the constructor has already told the user and closed the window,
            // and a closed window cannot be shown.
            if (document.ActiveView is View3D)
            {
                var interopHelper = new WindowInteropHelper(exportWindow);
                interopHelper.Owner = uiApplication.MainWindowHandle;

                exportWindow.ShowDialog();
            }

            return Result.Succeeded;
        }
    }
}
