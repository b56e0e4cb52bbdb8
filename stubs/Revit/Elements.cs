// Stand-in for the Revit API (Autodesk.Revit.DB elements and documents): plain in-memory model with Revit's names, so the add-in runs outside Revit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        OST_Walls = -2000011,
        OST_Furniture = -2000080,
        OST_GenericModel = -2000151,
        OST_Views = -2000279,
        OST_Cameras = -2000500,
        OST_FurnitureSystems = -2001100,
        OST_Planting = -2001360,
        OST_Entourage = -2001370,
    }

    public enum BuiltInParameterGroup
    {
        PG_IDENTITY_DATA = -5000100,
        PG_GEOMETRY = -5000101,
    }

    public enum ViewType { ThreeD = 4 }

    public enum ViewDuplicateOption { Duplicate }

    public enum UnitType { UT_Undefined = -2 }

    public enum DisplayUnitType { }

    public enum ExternalFileReferenceType { DecalFile = 3 }

    public class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);

        public ElementId(int id) { IntegerValue = id; }
        public ElementId(BuiltInCategory category) { IntegerValue = (int)category; }

        public int IntegerValue { get; }

        public bool Equals(ElementId other) => !(other is null) && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class Category
    {
        public Category(BuiltInCategory category, string name) { Id = new ElementId(category); Name = name; }
        public ElementId Id { get; }
        public string Name { get; }
        /// <summary>
        /// Gives true for every category and view in this stub; Revit answers for each category and
        /// view, and some categories cannot have their visibility controlled.
        /// </summary>
        public bool get_AllowsVisibilityControl(View view) => true;
    }

    public class CategorySet
    {
        readonly List<Category> categories = new List<Category>();
        /// <summary>
        /// A category already in the set is added a second time here, and true is always returned;
        /// Revit's set does not add a category it already holds.
        /// </summary>
        public bool Insert(Category category) { categories.Add(category); return true; }
        public CategorySetIterator ForwardIterator() => new CategorySetIterator(categories.GetEnumerator());
    }

    public class CategorySetIterator
    {
        readonly IEnumerator<Category> items;
        internal CategorySetIterator(IEnumerator<Category> items) { this.items = items; }
        public void Reset() => items.Reset();
        public bool MoveNext() => items.MoveNext();
        public object Current => items.Current;
    }

    public class Definition
    {
        public Definition(string name, BuiltInParameterGroup group) { Name = name; ParameterGroup = group; }
        public string Name { get; }
        public BuiltInParameterGroup ParameterGroup { get; }
    }

    public abstract class Binding { }

    public class ElementBinding : Binding
    {
        public ElementBinding(CategorySet categories) { Categories = categories; }
        public CategorySet Categories { get; }
    }

    public class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }

    /// <summary>Project parameters: each definition bound to categories.</summary>
    public class BindingMap
    {
        readonly List<KeyValuePair<Definition, Binding>> bindings = new List<KeyValuePair<Definition, Binding>>();
        /// <summary>
        /// A definition that is already bound is added again here, and true is still returned, with
        /// no open transaction needed; Revit returns false for a bound definition, which ReInsert
        /// changes, and needs a transaction.
        /// </summary>
        public bool Insert(Definition key, Binding item) { bindings.Add(new KeyValuePair<Definition, Binding>(key, item)); return true; }
        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(bindings);
    }

    public class DefinitionBindingMapIterator
    {
        readonly List<KeyValuePair<Definition, Binding>> bindings;
        int index = -1;
        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> bindings) { this.bindings = bindings; }
        public void Reset() => index = -1;
        public bool MoveNext() => ++index < bindings.Count;
        public Definition Key => bindings[index].Key;
        public object Current => bindings[index].Value;
    }

    public class Parameter
    {
        readonly string valueString;
        public Parameter(Definition definition, string valueString) { Definition = definition; this.valueString = valueString; }
        public Definition Definition { get; }
        public bool HasValue => valueString != null;
        public string AsValueString() => valueString;
    }

    public static class LabelUtils
    {
        public static string GetLabelFor(BuiltInParameterGroup group)
        {
            switch (group)
            {
                case BuiltInParameterGroup.PG_IDENTITY_DATA: return "Identity Data";
                case BuiltInParameterGroup.PG_GEOMETRY: return "Dimensions";
                default: return "Other";
            }
        }
    }

    public class ChangeType
    {
        internal ChangeType() { }
    }

    /// <summary>
    /// An element of a document. The stand-in keeps what a model gives it: name, category, type,
    /// geometry and parameters; it gets its id when it is built.
    /// </summary>
    public partial class Element
    {
        static readonly ChangeType addition = new ChangeType();

        /// <summary>
        /// In this stub any element is built with a constructor, which registers it in the document
        /// under the next id and needs no open transaction; in Revit, elements are made through the
        /// API's creation methods inside a transaction.
        /// </summary>
        public Element(Document document)
        {
            Document = document;
            Id = document.Add(this);
        }

        public Document Document { get; }
        public ElementId Id { get; }
        public virtual string Name { get; set; } = string.Empty;
        public Category Category { get; set; }
        public ElementType Type { get; set; }
        public GeometryElement Geometry { get; set; }
        public List<Parameter> Parameters { get; } = new List<Parameter>();
        internal Dictionary<Guid, Entity> Entities { get; } = new Dictionary<Guid, Entity>();

        public ElementId GetTypeId() => Type?.Id ?? ElementId.InvalidElementId;
        public IList<Parameter> GetOrderedParameters() => Parameters;
        /// <summary>
        /// The options are ignored here, so the view, references and non-visible objects make no
        /// difference; Revit shapes the geometry it returns by them.
        /// </summary>
        public virtual GeometryElement get_Geometry(Options options) => Geometry;

        /// <summary>
        /// The view is ignored, and the box is built from mesh vertices, instance geometry placed
        /// by its transform, and only the first end of each line; Revit can give the box as seen in
        /// a view and covers whole curves.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            var points = Points(get_Geometry(new Options())).ToList();
            if (points.Count == 0)
                return null;
            var outline = new Outline(points[0], points[0]);
            points.ForEach(outline.AddPoint);
            return new BoundingBoxXYZ { Min = outline.MinimumPoint, Max = outline.MaximumPoint };
        }

        static IEnumerable<XYZ> Points(IEnumerable<GeometryObject> geometry)
        {
            foreach (var o in geometry ?? Enumerable.Empty<GeometryObject>())
            {
                var points = o is Mesh m ? m.Vertices
                    : o is GeometryInstance gi ? Points(gi.GetInstanceGeometry())
                    : o is GeometryElement ge ? Points(ge)
                    : o is Line l ? new[] { l.Origin } : Enumerable.Empty<XYZ>();
                foreach (var p in points)
                    yield return p;
            }
        }

        /// <summary>
        /// Decided here only by whether the element is a view or a type, whatever the view; Revit
        /// also looks at the element and the view.
        /// </summary>
        public bool CanBeHidden(View view) => !(this is View) && !(this is ElementType);
        public bool IsHidden(View view) => view.HiddenElements.Contains(Id);

        public static ChangeType GetChangeTypeElementAddition() => addition;
    }

    public class ElementType : Element
    {
        public ElementType(Document document) : base(document) { }
        public string FamilyName { get; set; } = string.Empty;
        public ExternalFileReference ExternalFileReference { get; set; }
        public bool IsExternalFileReference() => ExternalFileReference != null;

        public ExternalFileReference GetExternalFileReference()
        {
            if (ExternalFileReference == null)
                throw new Exceptions.InvalidOperationException("The type has no external file.");
            return ExternalFileReference;
        }
    }

    public class ExternalFileReference
    {
        public ExternalFileReference(ExternalFileReferenceType type, string path) { ExternalFileReferenceType = type; Path = path; }
        public ExternalFileReferenceType ExternalFileReferenceType { get; }
        internal string Path { get; }
        public ModelPath GetAbsolutePath() => new ModelPath(Path);
    }

    public class ModelPath
    {
        internal ModelPath(string path) { Path = path; }
        internal string Path { get; }
    }

    public static class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.Path;
    }

    /// <summary>A family type; its geometry is shared by every instance placed from it.</summary>
    public class FamilySymbol : ElementType
    {
        public FamilySymbol(Document document) : base(document) { }
        public GeometryElement SymbolGeometry { get; set; }
    }

    public class FamilyInstance : Element
    {
        readonly bool modified;

        /// <summary>Places the symbol; with modifiedGeometry the instance is cut or joined.</summary>
        public FamilyInstance(Document document, FamilySymbol symbol, Transform transform, bool modifiedGeometry = false) : base(document)
        {
            Type = symbol;
            Category = symbol.Category;
            Name = symbol.Name;
            modified = modifiedGeometry;
            Geometry = new GeometryElement(new[] { new GeometryInstance(symbol, transform) });
        }

        public bool HasModifiedGeometry() => modified;
    }

    public class RevitLinkInstance : Element
    {
        readonly Document linkDocument;
        readonly Transform transform;

        public RevitLinkInstance(Document document, Document linkDocument, Transform transform) : base(document)
        {
            this.linkDocument = linkDocument;
            this.transform = transform;
        }

        public Document GetLinkDocument() => linkDocument;
        public Transform GetTotalTransform() => transform;
    }

    public class View : Element
    {
        public View(Document document, ViewType viewType) : base(document)
        {
            ViewType = viewType;
            Category = new Category(BuiltInCategory.OST_Views, "Views");
        }

        public ViewType ViewType { get; }
        public bool IsTemplate { get; set; }
        internal HashSet<ElementId> HiddenElements { get; } = new HashSet<ElementId>();
        readonly HashSet<ElementId> hiddenCategories = new HashSet<ElementId>();

        /// <summary>
        /// The ids are added with no open transaction and no check that each element can be hidden;
        /// Revit requires a transaction and rejects elements that cannot be hidden.
        /// </summary>
        public void HideElements(ICollection<ElementId> elementIds) => HiddenElements.UnionWith(elementIds);
        public bool GetCategoryHidden(ElementId categoryId) => hiddenCategories.Contains(categoryId);
        /// <summary>
        /// No open transaction is required here, unlike Revit.
        /// </summary>
        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            if (hide) hiddenCategories.Add(categoryId); else hiddenCategories.Remove(categoryId);
        }

        /// <summary>Copies the view, with its extensible storage, into a new view of the document.</summary>
        public ElementId Duplicate(ViewDuplicateOption duplicateOption)
        {
            Document.CheckModifiable();
            var copy = (View)MemberwiseCloneInto(Document);
            return copy.Id;
        }

        protected virtual View CreateCopy(Document document) => new View(document, ViewType);

        View MemberwiseCloneInto(Document document)
        {
            var copy = CreateCopy(document);
            // The suffix is always " Copy 1", so duplicating the same view twice gives two views
            // with one name; Revit picks a name not yet in use, such as " Copy 2".
            copy.Name = Name + " Copy 1";
            copy.HiddenElements.UnionWith(HiddenElements);
            copy.hiddenCategories.UnionWith(hiddenCategories);
            // The copy refers to the same Entity objects as the original, so a later Set on one of
            // them shows on both views; in Revit each element keeps its own storage.
            foreach (var entity in Entities)
                copy.Entities[entity.Key] = entity.Value;
            return copy;
        }
    }

    public class View3D : View
    {
        BoundingBoxXYZ sectionBox;

        public View3D(Document document) : base(document, ViewType.ThreeD) { }

        /// <summary>
        /// Read-only here and true as soon as any box is set; in Revit this can be set, and setting
        /// a box does not turn it on.
        /// </summary>
        public bool IsSectionBoxActive => sectionBox != null;
        public BoundingBoxXYZ GetSectionBox() => sectionBox;
        public void SetSectionBox(BoundingBoxXYZ boundingBox) => sectionBox = boundingBox;

        protected override View CreateCopy(Document document) => new View3D(document) { sectionBox = sectionBox };
    }

    /// <summary>
    /// A model: its elements by id, project parameter bindings, the active view, and the one
    /// transaction that may be open at a time.
    /// </summary>
    public class Document
    {
        readonly SortedDictionary<int, Element> elements = new SortedDictionary<int, Element>();
        int nextId = 1000;

        public Document(string title, string pathName = "")
        {
            Title = title;
            PathName = pathName;
        }

        public string Title { get; }
        public string PathName { get; }
        public View ActiveView { get; set; }
        public bool IsWorkshared { get; set; }
        public BindingMap ParameterBindings { get; } = new BindingMap();
        /// <summary>Elements that another user owns in a workshared model.</summary>
        public HashSet<ElementId> OwnedByOthers { get; } = new HashSet<ElementId>();

        internal Transaction OpenTransaction { get; set; }
        public bool IsModifiable => OpenTransaction != null;

        internal ElementId Add(Element element)
        {
            var id = new ElementId(nextId++);
            elements.Add(id.IntegerValue, element);
            OpenTransaction?.Added.Add(id);
            return id;
        }

        internal IEnumerable<Element> Elements => elements.Values;

        public Element GetElement(ElementId id)
        {
            Element element;
            return id != null && elements.TryGetValue(id.IntegerValue, out element) ? element : null;
        }

        internal void CheckModifiable()
        {
            if (!IsModifiable)
                throw new Exceptions.ModificationOutsideTransactionException("The document is changed outside a transaction.");
        }
    }

    public static class WorksharingUtils
    {
        /// <summary>Returns the ids the current user could check out: those no other user owns.</summary>
        public static ICollection<ElementId> CheckoutElements(Document document, ICollection<ElementId> elementsToCheckout)
        {
            // Ownership is only filtered here, and nothing is recorded as owned by the current
            // user; Revit takes ownership of the elements it returns.
            return elementsToCheckout.Where(id => !document.OwnedByOthers.Contains(id)).ToList();
        }
    }

    public abstract class ElementFilter
    {
        public abstract bool PassesFilter(Element element);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        readonly ElementId categoryId;
        public ElementCategoryFilter(BuiltInCategory category) { categoryId = new ElementId(category); }
        public override bool PassesFilter(Element element) => element.Category != null && element.Category.Id == categoryId;
    }

    /// <summary>Passes elements whose bounding box lies inside the outline.</summary>
    public class BoundingBoxIsInsideFilter : ElementFilter
    {
        readonly Outline outline;
        public BoundingBoxIsInsideFilter(Outline outline) { this.outline = outline; }

        public override bool PassesFilter(Element element)
        {
            var box = element.get_BoundingBox(null);
            return box != null && outline.Contains(box.Min) && outline.Contains(box.Max);
        }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        IEnumerable<Element> elements;

        /// <summary>
        /// Every element, types included, can be enumerated with no filter applied; Revit throws
        /// when a collector is iterated or counted before any filter is applied.
        /// </summary>
        public FilteredElementCollector(Document document)
        {
            elements = document.Elements.ToList();
        }

        /// <summary>The elements visible in the view: not hidden, and not types or views.</summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            // Only elements hidden one by one or by category are left out; Revit also leaves out
            // what the view does not show for other reasons, such as crop or view range.
            var view = (View)document.GetElement(viewId);
            elements = document.Elements.Where(e => !(e is ElementType) && !(e is View)
                && !e.IsHidden(view) && !(e.Category != null && view.GetCategoryHidden(e.Category.Id))).ToList();
        }

        public FilteredElementCollector OfClass(Type type)
        {
            elements = elements.Where(type.IsInstanceOfType).ToList();
            return this;
        }

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            elements = elements.Where(e => !(e is ElementType)).ToList();
            return this;
        }

        public int GetElementCount() => elements.Count();
        public IEnumerator<Element> GetEnumerator() => elements.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Empty here; Revit's ElementSet holds elements and can be iterated.
    /// </summary>
    public class ElementSet
    {
    }
}
