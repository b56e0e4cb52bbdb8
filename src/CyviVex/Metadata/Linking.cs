/*
 * Defines a string-only extensible-storage entity attached to 3D views, plus static helpers that
 * read, create, refresh and delete it. Linking's [Field] properties form the schema, and
 * WildMetadata moves entities on and off views through the GetEntity, SetEntity and DeleteEntity
 * extensions. The two-argument SetMetadata and DeleteMetadata check the view out first when the
 * document is workshared; the four-argument SetMetadata does not. FindTeam and RemoveInvalidLink
 * scan a caller's list of views and act on the first match.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Serilog;
using System;
using System.Collections.Generic;
using Revit.ES.Extension;
using Revit.ES.Extension.Attributes;
using Revit.ES.Extension.ElementExtensions;


namespace CyviVex.Metadata
{

    //        Field      Type                                     AdditionalProperty Value   Type Information
    //---------------------------------------------------------------------------------------------------------
    //Single Value String                                                                   String Class Name=System.String
    //Array[]    String                                                                     String Class Name=System.String
    //Map{}      String                                  emptyMap=False                     String Class Name=System.String

    [Schema("415479D6-C56B-425D-A40F-DC47A7F5A30F",
        "LinkingSchema",
        Documentation = "Metadata for BrilaTo View3D mapping to Spaces")]
    public class Linking : IRevitEntity
    {       
        /// <summary>
        /// Each [Field] property becomes one string field of the schema declared on the class.
        /// DeleteMetadata looks the schema up by the same GUID literal, so the two must change
        /// together.
        /// </summary>
        [Field]
        public string AddInVersion { get; set; }

        [Field]
        public string UserId { get; set; }

        [Field]
        public string UserName { get; set; }

        [Field]
        public string TeamId { get; set; }

        [Field]
        public string TeamName { get; set; }


        [Field]
        public string ProjectId { get; set; }

        [Field]
        public string ProjectName { get; set; }

        [Field]
        public string SpaceId { get; set; }

        [Field]
        public string SpaceName { get; set; }

        /// <summary>
        /// Timestamps are stored as UTC round-trip ("o") strings, not as date values.
        /// </summary>
        [Field]
        public string CreatedAt { get; set; }

        [Field]
        public string UpdatedAt { get; set; }

        [Field]
        public string DeviceId { get; set; }

        [Field]
        public string Token { get; set; }

        [Field]
        public string Field1 { get; set; }

        [Field]
        public string Field2 { get; set; }

        [Field]
        public string Field3 { get; set; }

        [Field]
        public string Field4 { get; set; }

    }
  
    /// <summary>
    /// Every write runs in its own Transaction named "BrilaTo metadata". Revit refuses to start
    /// one while another is open. Failures are logged, not thrown.
    /// </summary>
    public class WildMetadata
    {        
        /// <summary>
        /// Callers treat a null result as the view carrying no metadata.
        /// </summary>
        public static Linking GetMetadata(View3D view)
        {
            return view.GetEntity<Linking>();
        }

        /// <summary>
        /// When the view already has an entity, only AddInVersion and UpdatedAt change. teamid and
        /// spaceid are written only when a new entity is created.
        /// </summary>
        public static void SetMetadata(Document doc, View3D view, string teamid, string spaceid)
        {
            var linking = view.GetEntity<Linking>();
            if (linking != null)
            {
                try
                {
                    using (Transaction t = new Transaction(doc, "BrilaTo metadata"))
                    {
                        t.Start();

                        linking.AddInVersion = CyviVex.Utility.GetVersion();
                        
                        linking.UpdatedAt = System.DateTime.UtcNow.ToString("o");

                        // SetEntity changes the document, so it runs between Start and Commit. The
                        // log line after the using block runs only when Commit returned without
                        // throwing.
                        view.SetEntity<Linking>(linking);

                        t.Commit();
                    }

                    Log.Information($"Updated metadata for view {view.Name}");
                }
                catch (System.Exception e)
                {
                    Log.Warning($"Failed to update metadata for view {view.Name}", e);
                }
            }
            else
            {
                // Every other field gets an empty string, so the new entity carries a value for
                // each schema field.
                linking = new Linking();

                try
                {
                    using (Transaction t = new Transaction(doc, "BrilaTo metadata"))
                    {
                        t.Start();

                        linking.AddInVersion = CyviVex.Utility.GetVersion();
                    
                        linking.TeamId = teamid;

                        linking.ProjectId = "";
                        linking.DeviceId = "";
                        linking.Token = "";
                        linking.UserId = "";
                        linking.UserName = "";
                        linking.SpaceName = "";
                        linking.ProjectName = "";
                        linking.TeamName = "";

                        linking.Field1 = "";
                        linking.Field2 = "";
                        linking.Field3 = "";
                        linking.Field4 = "";

                        linking.SpaceId = spaceid;

                        // CreatedAt and UpdatedAt come from separate clock reads and can differ
                        // slightly.
                        linking.CreatedAt = System.DateTime.UtcNow.ToString("o");

                        linking.UpdatedAt = System.DateTime.UtcNow.ToString("o");

                        view.SetEntity<Linking>(linking);

                        t.Commit();
                    }

                    Log.Information($"Created metadata for view {view.Name}");
                }
                catch (System.Exception e)
                {
                    Log.Warning($"Failed to create metadata for view {view.Name}", e);
                }
            }
        }

        // just do metadata update (from retargeting)
        public static void SetMetadata(Document doc, View3D view)
        {
            // If CheckoutElements returns no ids, the method stops without writing. If it throws,
            // a warning is logged and the write is still attempted.
            if (doc.IsWorkshared)
            {
                try
                {
                    var list = new List<ElementId> { view.Id };
                    var owned = WorksharingUtils.CheckoutElements(doc, list);
                    if (owned.Count == 0)
                    {
                        return;
                    }
                }
                catch (System.Exception)
                {
                    Log.Warning($"Failed to checkout elements for view {view.Name}");
                }
            }

            // This overload only refreshes: a view without an entity does not get one here.
            var linking = view.GetEntity<Linking>();
            if (linking != null)
            {
                try
                {
                    using (Transaction t = new Transaction(doc, "BrilaTo metadata"))
                    {
                        t.Start();

                        linking.AddInVersion = CyviVex.Utility.GetVersion();

                        linking.UpdatedAt = System.DateTime.UtcNow.ToString("o");

                        view.SetEntity<Linking>(linking);

                        t.Commit();
                    }

                    Log.Information($"Updated metadata for view {view.Name}");
                }
                catch (System.Exception e)
                {
                    Log.Warning($"Failed to update metadata for view {view.Name}", e);
                }
            }
        }

        public static void DeleteMetadata(Document doc, View3D view)
        {
            // If the schema is not registered, no view can hold the entity, so there is nothing to
            // delete.
            var schema = Schema.Lookup(new Guid("415479D6-C56B-425D-A40F-DC47A7F5A30F"));
            if (schema == null)
            {
                return;
            }

            if (doc.IsWorkshared)
            {
                try
                {
                    var list = new List<ElementId> { view.Id };
                    var owned = WorksharingUtils.CheckoutElements(doc, list);
                    if (owned.Count == 0)
                    {
                        return;
                    }
                }
                catch(Exception e)
                {
                    Log.Warning($"Could not checkout view {view.Name}", e);
                }
            }

            try
            {
                using (Transaction t = new Transaction(doc, "BrilaTo metadata"))
                {
                    t.Start();

                    view.DeleteEntity(schema);

                    t.Commit();
                }
                Log.Information($"Deleted metadata for view {view.Name}");
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                view.DeleteEntity(schema);
                Log.Information($"Force Deleted metadata for view {view.Name}");
            }
            catch (System.Exception)
            {
                // Other failures are logged without the exception object.
                Log.Warning($"Failed to delete metadata for view {view.Name}");
            }
        }

        // note: we assume there is one single Team to link to. This returns the first linked Team
        public static string FindTeam(Document doc, List<View3D> views)
        {
            // Views are checked in list order. An empty list, or no view with a non-empty TeamId,
            // gives string.Empty.
            foreach (View3D view in views)
            {
                var linking = GetMetadata(view);
                if (linking != null && !string.IsNullOrEmpty(linking.TeamId))
                {
                    return linking.TeamId;
                }
            }

            return string.Empty;
        }

        // remove view3d metadata that is linked to a space topic that doesn't exist
        public static void RemoveInvalidLink(Document doc, List<View3D> views, string spaceid)
        {
            // Only the first view whose SpaceId equals spaceid (ordinal comparison) is cleared;
            // later matches keep their metadata.
            foreach (View3D view in views)
            {
                var linking = GetMetadata(view);
                if (linking != null && linking.SpaceId == spaceid)
                {
                    DeleteMetadata(doc, view);
                    Log.Information($"Removing invalid link for space {spaceid}");
                    return;
                }
            }
        }
    }
}
