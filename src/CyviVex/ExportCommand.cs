/*
 * Ribbon command that first makes sure BrilaTo is installed and running, then opens the
 * ExportLinked window as a modal dialog owned by Revit's main window. When BrilaTo is missing it
 * shows a message, opens the website and ends without opening any window.
 */
using Autodesk.Revit.Attributes;
using System.Windows;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System.Windows.Interop;

namespace CyviVex
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    class ExportCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData,
                          ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            if (!Utility.IsBrilaToInstalled()) {
                MessageBox.Show("BrilaTo is not installed.  You will need to download and install BrilaTo in order to export to a Space.",
                    "View in BrilaTo", MessageBoxButton.OK, MessageBoxImage.Information);
                Utility.OpenWebsite();
                // Succeeded is returned even on this path, so Revit treats the command as
                // completed rather than cancelled or failed.
                return Result.Succeeded;
            }
            if (!Utility.IsBrilaToRunning()) {
                // Started with an empty argument; the command then goes on to build the export
                // window.
                Utility.LaunchBrilaTo("");
            }

            // Get application and document objects
            var uiApplication = commandData.Application;
            var document = uiApplication.ActiveUIDocument.Document;

            var exportWindow = new ExportLinked(document,
                uiApplication.ActiveAddInId.GetGUID().ToString(), commandData.Application);

            var windowHandle = uiApplication.MainWindowHandle;
            var interopHelper = new WindowInteropHelper(exportWindow);
            // Setting the owner to Revit's main window handle keeps the WPF dialog in front of
            // Revit and modal to it.
            interopHelper.Owner = windowHandle;

            exportWindow.ShowDialog();
            
            return Result.Succeeded;
        }
    }
}
