/*
 * Dialog that exports the active 3D view of a Revit document to a .glb file through a custom
 * exporter. The constructor fills one shared ExportSettings object with the document, the view and
 * a default folder and file name, and shows an update button when a newer version is reported. The
 * export button checks that the folder is writable, limits the export to furniture and furniture
 * system categories, runs the exporter, and then opens the folder or shows the error before
 * closing. The save location button lets the user replace the folder and file name.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;

using Autodesk.Revit.DB;
using Microsoft.Win32;

namespace CyviVex
{
    /// <summary>
    /// Interaction logic for ExportStandalone.xaml
    /// </summary>
    public partial class ExportStandalone : Window
    {
        /// <summary>
        /// Shared by the constructor, the export handler and the save location handler, so a
        /// location picked in the dialog is the one the export uses.
        /// </summary>
        ExportSettings settings;
        /// <summary>
        /// Stays empty unless the update check reports an available version, which is also the only
        /// case where btnUpdate is shown.
        /// </summary>
        private string updateUrl = string.Empty;

        public ExportStandalone(Document document, string applicationId)
        {
            InitializeComponent();

            settings = new ExportSettings();
            settings.Document = document;

            ShowInTaskbar = false;
            btnUpdate.Visibility = Visibility.Hidden;

            lblVersion.Content = string.Format("version {0}", Utility.GetVersion());

            VersionData version = Utility.CheckForUpdate();
            if (version.UpdateAvailable)
            {
                btnUpdate.Visibility = Visibility.Visible;
                updateUrl = version.Url;
            }

            View3D activeView3D = document.ActiveView as View3D;
            if (activeView3D == null)
            {
                // A non-3D view cannot be exported, so the dialog warns and closes, returning
                // before View3D and the save path are set.
                MessageBox.Show("You must be in 3D view to export.", "Export for Contoso Viewer",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                CleanupAndClose();
                return;
            }

            settings.View3D = activeView3D;
            var currentFilePath = document.PathName;

            if (!string.IsNullOrEmpty(currentFilePath) && !string.IsNullOrEmpty(activeView3D.Name))
            {
                // For a saved document at C:\Projects\Tower.rvt titled Tower, the folder becomes
                // C:\Projects\Tower. The file name is Tower_ followed by the view-derived name
                // with a .glb extension, all passed through SanitizeFileName.
                settings.SavePath = Path.Combine(
                    Path.GetDirectoryName(currentFilePath),
                    string.IsNullOrEmpty(document.Title) ? "" : document.Title);

                settings.FileName = Utility.SanitizeFileName(
                    string.Format("{0}_{1}",
                    Path.GetFileNameWithoutExtension(currentFilePath),
                    Path.ChangeExtension(Utility.ViewnameToFilename(activeView3D.Name), ".glb")
                    ));
            }
            else
            {
                // An unsaved document has an empty PathName, so the export defaults to the user's
                // Documents folder.
                settings.SavePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal));

                settings.FileName = string.IsNullOrEmpty(document.Title)
                    ? "Untitled.glb"
                    : Utility.SanitizeFileName(Path.ChangeExtension(document.Title, ".glb"));
            }

            txtSaveLocation.Text = Path.Combine(settings.SavePath, settings.FileName);
        }

        void ExportView3D(ExportSettings exportSettings)
        {
            var context = new ExportContext(exportSettings, "unknown team");
            var exporter = new Autodesk.Revit.DB.CustomExporter(exportSettings.Document, context);
            // ShouldStopOnError makes export failures surface as exceptions, which btnExport_Click
            // catches for two exception types.
            exporter.IncludeGeometricObjects = false;
            exporter.ShouldStopOnError = true;
            exporter.Export(exportSettings.View3D);
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            bool hasError = false;
            string message = string.Empty;

            if (Utility.IsDirectoryWritable(settings.SavePath, false))
            {
                try
                {
                    // Clearing first guarantees the list holds exactly these two categories,
                    // whatever it held before.
                    settings.ExportCategories.Clear();
                    settings.ExportCategories.Add((int)BuiltInCategory.OST_Furniture);
                    settings.ExportCategories.Add((int)BuiltInCategory.OST_FurnitureSystems);

                    ExportView3D(settings);
                }
                catch (System.InvalidOperationException invalidop)
                {
                    message = invalidop.Message;
                    hasError = true;
                }

                catch (Autodesk.Revit.Exceptions.ExternalApplicationException external)
                {
                    message = external.Message;
                    hasError = true;
                }

                // Both the success and the error path close the dialog. Only an unwritable folder
                // keeps it open, so another location can be chosen.
                if (!hasError)
                {
                    // Opens the export folder in Explorer so the user can find the new .glb file.
                    System.Diagnostics.Process.Start("Explorer.exe", settings.SavePath);
                    CleanupAndClose();
                }
                else
                {
                    MessageBox.Show("An error occurred while exporting this file. " + message, "Export for Contoso Viewer",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    CleanupAndClose();
                }
            }
            else
            {
                MessageBox.Show("Save location is not writable. \n Select another location to save the export to.",
                    "Export for Contoso Viewer", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CleanupAndClose()
        {
            this.Close();
        }

        private void btnSaveLocation_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog();
            dlg.Title = "Select Output File";
            dlg.CheckFileExists = false;
            dlg.CheckPathExists = true;
            // The dialog starts with the current full path, so it opens in the current folder with
            // the current name.
            dlg.FileName = System.IO.Path.Combine(settings.SavePath, settings.FileName);
            dlg.Filter = "GLB Files (*.glb)|*.glb|All Files (*.*)|*.*";

            dlg.ShowDialog();
            // Has a filename selected. Update the save location.
            if (Utility.IsDirectoryWritable(Path.GetDirectoryName(dlg.FileName), false))
            {
                // The folder and name are stored separately. SafeFileName holds only the name
                // without its directory, and the text box shows the recombined path.
                settings.SavePath = Path.GetDirectoryName(dlg.FileName);
                settings.FileName = dlg.SafeFileName;
                txtSaveLocation.Text = System.IO.Path.Combine(settings.SavePath, settings.FileName);
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            CleanupAndClose();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the window be dragged by pressing the left button anywhere on it. DragMove
            // requires that button to be down, which this event guarantees.
            DragMove();
        }

        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(updateUrl))
            {
                // Passes the URL to Process.Start, which opens it in the system's default handler.
                System.Diagnostics.Process.Start(updateUrl);
            }
        }
    }
}
