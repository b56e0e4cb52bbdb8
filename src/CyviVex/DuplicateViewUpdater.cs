using CyviVex.Metadata;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

using System;
using System.Linq;

namespace CyviVex
{
    /// <summary>
    /// Revit dynamic updater. It runs inside the transaction that added the elements, so its
    /// deletions commit together with them.
    /// </summary>
    public class DuplicateViewUpdater : Autodesk.Revit.DB.IUpdater
    {
        private AddInId addInId = null;


        public DuplicateViewUpdater(AddInId id)
        {
            this.addInId = id;
        }

        /// <summary>
        /// Called when new view elements are added; removes copied metadata from new 3D views.
        /// </summary>
        /// <param name="data"></param>
        public void Execute(UpdaterData data)
        {
            Document doc = data.GetDocument();

            // Triggered for every added view. Only 3D views lose their metadata, so a duplicated
            // 3D view does not keep the source view's data.
            foreach (var elementId in data.GetAddedElementIds()) {
                Element element = doc.GetElement(elementId);
                if (element is View newView && newView.ViewType == ViewType.ThreeD) {
                    View3D view = doc.GetElement(elementId) as View3D;
                    WildMetadata.DeleteMetadata(doc, view);


                }
            }
        }

        /// <summary>
        /// Called to obtain a diagnostic string to assist in debugging by outside identification of updaters. 
        /// </summary>
        /// <returns></returns>
        public string GetAdditionalInformation()
        {
            return "";
        }

        /// <summary>
        /// Called to obtain a number that represents the order in which an Updater is called in relation to other Updaters that are triggered by the same event.
        /// </summary>
        /// <returns></returns>
        public ChangePriority GetChangePriority()
        {
            return ChangePriority.FloorsRoofsStructuralWalls;
        }

        /// <summary>
        /// Obtain a globally-unique identifier associated with an Updater. 
        /// </summary>
        /// <returns></returns>
        public UpdaterId GetUpdaterId()
        {
            // This GUID must stay fixed. App registers, triggers and unregisters the updater by
            // this id.
            return new UpdaterId(this.addInId, new Guid("AFD92916-8F97-4FC2-B729-038DDCEDB19A"));
        }

        /// <summary>
        /// Called to obtain a unicode string identifying an Updater. 
        /// </summary>
        /// <returns></returns>
        public string GetUpdaterName()
        {
            return "View duplicate updater";
        }
    }
}
