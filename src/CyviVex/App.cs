using CyviVex.Metadata;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

using System;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;
using System.Windows;
using InfluxDB.Collector;
using Serilog;

namespace CyviVex
{
    [Transaction(Autodesk.Revit.Attributes.TransactionMode.ReadOnly)]
    public class App : IExternalApplication
    {
        private readonly string AddInPath = typeof(App).Assembly.Location;

        private DuplicateViewUpdater updater;

        const string influx_database = "api";
        const string production_url = "https://metrics.production.example/_metrics/";
        const string staging_url = "https://metrics.staging.example/_metrics/";

        private void CreateRibbonPanel(UIControlledApplication application)
        {
            // Create ribbon panel
            RibbonPanel ribbonPanel = application.CreateRibbonPanel("BrilaTo");

            //Create a push button in the ribbon panel 
            String buttonText = "View in BrilaTo";
            String tooltip = "Create a space from any 3D View";
            // The add-in's own assembly path, so Revit loads the command class from this same DLL.
            String assemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;

            // The full class name must match ExportCommand's namespace and name exactly.
            PushButtonData pushButtonData = new PushButtonData("CyviVex_ExportCommand",
                                                                   buttonText,
                                                                   assemblyPath,
                                                                   "CyviVex.ExportCommand");

            pushButtonData.ToolTip = tooltip;

            // Pack URIs resolve only if the images are built as resources into the CyviVex
            // assembly.
            pushButtonData.Image = new BitmapImage(new Uri("pack://application:,,,/CyviVex;component/Images/w_circle16.png"));
            pushButtonData.LargeImage = new BitmapImage(new Uri("pack://application:,,,/CyviVex;component/Images/w_circle32.png"));
            ribbonPanel.AddItem(pushButtonData);

            PushButtonData exportButtonData = new PushButtonData("CyviVex_ExportStandaloneCommand",
                                                                   "Export",
                                                                   assemblyPath,
                                                                   "CyviVex.ExportStandaloneCommand");
            exportButtonData.ToolTip = "Export the 3D view to a GLB file";
            exportButtonData.Image = pushButtonData.Image;
            exportButtonData.LargeImage = pushButtonData.LargeImage;
            ribbonPanel.AddItem(exportButtonData);
        }

        public Result OnStartup(UIControlledApplication application)
        {

            // Logs go under the user's local application data, in BrilaTo\log.
            string logsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrilaTo", "log");
            string logFilePath = Path.Combine(logsPath, "revit-addin.log");
            // Only IOException is caught, so startup continues if the folder cannot be created.
            // Other exception types still propagate.
            if (!Directory.Exists(logsPath)) {
                try {
                    Directory.CreateDirectory(logsPath);
                } catch (IOException) {
                    // log directory could not be created.
                }
            }

            Log.Logger = new LoggerConfiguration().WriteTo.File(logFilePath).CreateLogger();

            // set up metrics collection
            Metrics.Collector = new CollectorConfiguration()
                .WriteTo.InfluxDB(production_url, influx_database, null, null)
                .CreateCollector();

            // add plugin buttons
            CreateRibbonPanel(application);


            // Create a new instance of an updater class defined elsewhere in this add-in.
            updater = new DuplicateViewUpdater(application.ActiveAddInId);

            // Register the updater with Revit
            UpdaterRegistry.RegisterUpdater(updater, true);

            // To invoke the updater, the updater must be associated 
            // with a set of elements by defining ElementFilters.
            // This is done using a trigger object to tell Revit
            // to run the updater only when one of a specific set 
            // of elements are changed.

            // get only view elements
            ElementFilter filter = new ElementCategoryFilter(BuiltInCategory.OST_Views);

            // Fires only when an element in the Views category is added, which is the only case
            // DuplicateViewUpdater.Execute handles.
            UpdaterRegistry.AddTrigger(updater.GetUpdaterId(), filter, Element.GetChangeTypeElementAddition());

            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // Unregisters with the same id that was used for registration at startup.
            UpdaterRegistry.UnregisterUpdater(this.updater.GetUpdaterId());
            return Autodesk.Revit.UI.Result.Succeeded;

        }
    }
}
