/*
 * Shows a dialog that lists the document's non-template 3D views with the space link each one
 * holds, and exports the selected view. On opening, it asks the app on the named pipe for its
 * teams. When the document is linked to a team, it also asks for that team's content and drops
 * view links whose space has gone. If the pipe fails, the dialog still opens and shows the error
 * in the status label. An export writes a GLB into the local app-data exports folder, then sends
 * "updatespace" for a linked view or "createspace" for an unlinked one. Link metadata is written
 * and the list reloaded only when the reply carries an empty error. Each Request opens its own
 * connection, so no pipe state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CyviVex.Metadata;
using CyviVex.Models.NamedPipe;
using Newtonsoft.Json;

namespace CyviVex
{
    /// <summary>
    /// Interaction logic for ExportLinked.xaml: exports a 3D view and creates or updates its space
    /// in the BrilaTo app through the named pipe.
    /// </summary>
    public partial class ExportLinked : Window
    {
        /// <summary>
        /// Every topic Request sends goes through this one pipe name.
        /// </summary>
        private const string PIPE_NAME = "brilatovr";

        /// <summary>
        /// Per-user folder that receives each exported GLB; the full path of the file is sent to
        /// the app in the payload.
        /// </summary>
        private readonly string exportPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrilaTo", "exports");

        private readonly Document document;
        private readonly List<View3D> views;
        /// <summary>
        /// Bound to lvViews once in the constructor; LoadViews clears and refills this same
        /// collection, so the binding never has to be replaced.
        /// </summary>
        private readonly ObservableCollection<WildMap> rows = new ObservableCollection<WildMap>();

        /// <summary>
        /// The team the document's views are linked to; empty when none is.
        /// </summary>
        private readonly string linkedTeam;

        public ExportLinked(Document document, string applicationId, UIApplication application)
        {
            InitializeComponent();

            ShowInTaskbar = false;
            this.document = document;
            // Taken once, when the dialog is built, so views created later are not listed until
            // the dialog is reopened.
            views = new FilteredElementCollector(document).OfClass(typeof(View3D)).Cast<View3D>()
                .Where(v => !v.IsTemplate).ToList();
            // Read once here and reused by the constructor and by btnExport_Click as the fallback
            // team.
            linkedTeam = WildMetadata.FindTeam(document, views);

            try
            {
                // Throws, caught below, when the app cannot be reached before Request's deadline;
                // the team list is then left empty.
                var teams = Request<List<Team>>("getteams", "");
                cmbTeams.ItemsSource = teams;
                // A document linked to a team keeps its new spaces in that team: the list shows it and is locked.
                cmbTeams.SelectedItem = string.IsNullOrEmpty(linkedTeam) ? teams.FirstOrDefault() : teams.FirstOrDefault(t => t.wid == linkedTeam);
                // The combo box is enabled only when the document has no linked team.
                cmbTeams.IsEnabled = string.IsNullOrEmpty(linkedTeam);

                // Links to spaces the linked team no longer has are dropped.
                if (!string.IsNullOrEmpty(linkedTeam))
                {
                    // The wid of each content item in the linked team; a view's SpaceId counts as
                    // valid only if it appears here.
                    var spaces = Request<List<Content>>("getcontent", linkedTeam).Select(c => c.wid).ToList();
                    foreach (var view in views)
                    {
                        var linking = WildMetadata.GetMetadata(view);
                        if (linking != null && !spaces.Contains(linking.SpaceId))
                        {
                            // Called once for each stale view, with every view and that view's
                            // space id.
                            WildMetadata.RemoveInvalidLink(document, views, linking.SpaceId);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A failure from either request lands here. If getteams fails, the combo box stays
                // empty. If getcontent fails, the teams are still shown but stale links are kept.
                lblStatus.Content = "BrilaTo is not reachable: " + e.Message;
            }

            lvViews.ItemsSource = rows;
            // The first load preselects the row of the view that is active in Revit.
            LoadViews(document.ActiveView.Id);
        }

        /// <summary>
        /// Rebuilds every row from each view's current metadata and selects the row whose element
        /// id matches selectedId. Nothing is selected when no row matches.
        /// </summary>
        private void LoadViews(ElementId selectedId)
        {
            rows.Clear();
            foreach (var view in views)
            {
                var linking = WildMetadata.GetMetadata(view);
                rows.Add(new WildMap
                {
                    Id = view.Id,
                    ViewName = view.Name,
                    TeamId = linking?.TeamId,
                    ProjectId = linking?.ProjectId,
                    SpaceId = linking?.SpaceId,
                    CreatedAt = linking?.CreatedAt,
                    UpdatedAt = linking?.UpdatedAt,
                    Active = view.Id.IntegerValue == document.ActiveView.Id.IntegerValue
                });
            }
            // Rows are ordered by view name with culture-sensitive string.Compare.
            rows.Sort((a, b) => string.Compare(a.ViewName, b.ViewName));
            lvViews.SelectedItem = rows.FirstOrDefault(r => r.Id.IntegerValue == selectedId.IntegerValue);
        }

        /// <summary>
        /// Connects anew for each request. ExportCommand does not wait for the app it launches, so
        /// the connection is retried for about five seconds.
        /// </summary>
        private static T Request<T>(string topic, string payload)
        {
            // Each attempt waits up to 500 ms to connect, then sleeps 500 ms, so roughly five
            // attempts fit before the deadline. After the deadline the exception filter is false,
            // and the connect error propagates to the caller.
            var deadline = DateTime.Now.AddSeconds(5);
            while (true)
            {
                // A fresh client is disposed on every pass, including the passes that end in
                // continue.
                using (var client = new BrilaTo.NamedPipeWin32.Client(PIPE_NAME))
                {
                    try
                    {
                        client.Connect(500);
                    }
                    catch (Exception) when (DateTime.Now < deadline)
                    {
                        Thread.Sleep(500);
                        continue;
                    }
                    // The reply may take up to 10 s; a failure here is not retried.
                    var reply = client.Request(topic, Encoding.UTF8.GetBytes(payload), 10000);
                    // The reply payload is UTF-8 JSON that is read straight into T.
                    return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(reply.Payload));
                }
            }
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            // With no row selected, the click does nothing.
            var row = lvViews.SelectedItem as WildMap;
            if (row == null)
            {
                return;
            }
            var view = (View3D)document.GetElement(row.Id);
            // The link is read fresh from the view at click time, not from the row. When the combo
            // box's selected value is not a string, a new space falls back to linkedTeam.
            var linking = WildMetadata.GetMetadata(view);
            // A linked view keeps its team; a new space goes to the chosen team.
            string teamId = linking != null ? linking.TeamId : (cmbTeams.SelectedValue as string ?? linkedTeam);

            var settings = new ExportSettings
            {
                Document = document,
                View3D = view,
                SavePath = exportPath,
                FileName = Utility.SanitizeFileName(string.Format("{0}_{1}",
                    Path.GetFileNameWithoutExtension(document.PathName),
                    Path.ChangeExtension(Utility.ViewnameToFilename(view.Name), ".glb")))
            };

            try
            {
                // The export runs synchronously before any pipe request, so an exception here
                // skips both requests.
                new CustomExporter(document, new ExportContext(settings, teamId))
                {
                    IncludeGeometricObjects = false,
                    ShouldStopOnError = true
                }.Export(view);

                // The property names of the anonymous object are the keys sent over the pipe.
                // spaceid is "" for a new space, and path is the full GLB path.
                var payload = JsonConvert.SerializeObject(new
                {
                    teamid = teamId,
                    spaceid = linking?.SpaceId ?? "",
                    name = view.Name,
                    project = document.Title,
                    path = Path.Combine(settings.SavePath, settings.FileName)
                });

                string error;
                // A linked view updates its existing space; any other view creates a new one.
                if (linking != null)
                {
                    error = Request<UpdateSpaceResponse>("updatespace", payload).error;
                    if (string.IsNullOrEmpty(error))
                    {
                        WildMetadata.SetMetadata(document, view);
                    }
                }
                else
                {
                    var response = Request<CreateSpaceResponse>("createspace", payload);
                    error = response.error;
                    if (string.IsNullOrEmpty(error))
                    {
                        // The space id from the reply links this view to teamId.
                        WildMetadata.SetMetadata(document, view, teamId, response.spaceid);
                    }
                }

                if (string.IsNullOrEmpty(error))
                {
                    lblStatus.Content = string.Format("{0} sent to BrilaTo", view.Name);
                    // Reloading with this view's id keeps it selected and shows its new link
                    // fields.
                    LoadViews(view.Id);
                }
                else
                {
                    // Errors reported by the app and exceptions both end in the same modal box,
                    // and the status label keeps its earlier text.
                    ShowError(error);
                }
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        private static void ShowError(string message)
        {
            MessageBox.Show("An error occurred while exporting this view. " + message, "View in BrilaTo",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
