// Stand-in for the Revit API (Autodesk.Revit.UI and Autodesk.Revit.Attributes): what the add-in's start-up and commands use, with Revit's names.
using System;
using System.Collections.Generic;
using System.Windows.Media;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1, ReadOnly = 2 }

    public enum RegenerationOption { Manual = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded = 0 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; }
    }

    public abstract class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name) { }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text) { }
    }

    public class RibbonItem
    {
        internal RibbonItem() { }
    }

    public class RibbonPanel
    {
        internal RibbonPanel() { }
        public RibbonItem AddItem(RibbonItemData itemData) => new RibbonItem();
    }

    public class UIControlledApplication
    {
        public UIControlledApplication(AddInId activeAddInId) { ActiveAddInId = activeAddInId; }
        public AddInId ActiveAddInId { get; }

        /// <summary>
        /// Returns a new empty panel on every call; Revit adds the panel to its Add-Ins tab and
        /// throws when a panel of that name already exists.
        /// </summary>
        public RibbonPanel CreateRibbonPanel(string panelName) => new RibbonPanel();
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
    }

    public class UIApplication
    {
        public UIApplication(UIDocument activeUIDocument, AddInId activeAddInId)
        {
            ActiveUIDocument = activeUIDocument;
            ActiveAddInId = activeAddInId;
        }

        public UIDocument ActiveUIDocument { get; }
        public AddInId ActiveAddInId { get; }
        /// <summary>
        /// Always zero here; in Revit this is the handle of Revit's main window.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }
}
