// Stand-in for the Revit API (transactions, dynamic updaters, add-in ids and Revit's exceptions): plain in-memory behaviour with Revit's names.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.ApplicationException
    {
        public ApplicationException(string message) : base(message) { }
    }

    public class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    public class ArgumentException : ApplicationException
    {
        public ArgumentException(string message) : base(message) { }
    }

    public class ModificationOutsideTransactionException : InvalidOperationException
    {
        public ModificationOutsideTransactionException(string message) : base(message) { }
    }

    public class ExternalApplicationException : ApplicationException
    {
        public ExternalApplicationException(string message) : base(message) { }
    }
}

namespace Autodesk.Revit.DB
{
    public enum TransactionStatus { Started = 1, RolledBack = 2, Committed = 3 }

    public enum ChangePriority { FloorsRoofsStructuralWalls = 2 }

    /// <summary>
    /// One change to a document. Only one may be open at a time; on Commit the updaters whose
    /// trigger matches an added element run while it is still open.
    /// </summary>
    public class Transaction : IDisposable
    {
        readonly Document document;
        internal List<ElementId> Added { get; } = new List<ElementId>();

        public Transaction(Document document, string name) { this.document = document; }

        public TransactionStatus Start()
        {
            if (document.OpenTransaction != null)
                throw new Exceptions.InvalidOperationException("Another transaction of this document is open.");
            document.OpenTransaction = this;
            return TransactionStatus.Started;
        }

        /// <summary>
        /// Revit throws when a transaction that was never started is committed; this stub commits
        /// without that check.
        /// </summary>
        public TransactionStatus Commit()
        {
            UpdaterRegistry.Run(document, Added);
            document.OpenTransaction = null;
            return TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            // Revit undoes the transaction's changes on a rollback; this stub only closes the
            // transaction, so nothing is undone.
            document.OpenTransaction = null;
            return TransactionStatus.RolledBack;
        }

        public void Dispose()
        {
            if (document.OpenTransaction == this)
                RollBack();
        }
    }

    public class AddInId
    {
        readonly Guid guid;
        public AddInId(Guid val) { guid = val; }
        public Guid GetGUID() => guid;
    }

    public class UpdaterId
    {
        public UpdaterId(AddInId addInId, Guid guid) { Guid = guid; }
        public Guid Guid { get; }
    }

    public interface IUpdater
    {
        void Execute(UpdaterData data);
        string GetAdditionalInformation();
        ChangePriority GetChangePriority();
        UpdaterId GetUpdaterId();
        string GetUpdaterName();
    }

    public class UpdaterData
    {
        readonly Document document;
        readonly ICollection<ElementId> added;
        internal UpdaterData(Document document, ICollection<ElementId> added) { this.document = document; this.added = added; }
        public Document GetDocument() => document;
        public ICollection<ElementId> GetAddedElementIds() => added;
    }

    public static class UpdaterRegistry
    {
        class Registration
        {
            public IUpdater Updater;
            public List<Tuple<ElementFilter, ChangeType>> Triggers = new List<Tuple<ElementFilter, ChangeType>>();
        }

        static readonly Dictionary<Guid, Registration> updaters = new Dictionary<Guid, Registration>();

        public static void RegisterUpdater(IUpdater updater, bool isOptional)
        {
            var guid = updater.GetUpdaterId().Guid;
            if (updaters.ContainsKey(guid))
                throw new Exceptions.ArgumentException("The updater is already registered.");
            updaters[guid] = new Registration { Updater = updater };
        }

        public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change)
        {
            updaters[id.Guid].Triggers.Add(Tuple.Create(filter, change));
        }

        public static void UnregisterUpdater(UpdaterId id)
        {
            updaters.Remove(id.Guid);
        }

        internal static void Run(Document document, List<ElementId> added)
        {
            foreach (var registration in updaters.Values.ToList())
            {
                // Only element-addition triggers are matched, whereas Revit also runs updaters for
                // modified and deleted elements.
                var matched = added.Where(id => registration.Triggers.Any(t =>
                    t.Item2 == Element.GetChangeTypeElementAddition() && t.Item1.PassesFilter(document.GetElement(id)))).ToList();
                if (matched.Count > 0)
                    registration.Updater.Execute(new UpdaterData(document, matched));
            }
        }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentChangedEventArgs : EventArgs { }
}
