using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace CyviVex
{
    public class SubElementDefinition
    {
        public string Name = string.Empty;
        public int SymbolId;
        public WMesh Mesh = new WMesh();
        public Transform Transform;
    }

    public class ElementDefinition
    {
        public int ElementId;

        public int SymbolId;

        public bool AllowsInstancing = true;

        public string ElementName = string.Empty;

        public string FamilyName = string.Empty;

        public WMesh Mesh = new WMesh();

        public bool hasRPC = false;

        public bool hasDecal = false;

        public Transform SymbolTransform;
        public string CategoryName = string.Empty;
        public int CategoryId = 0;

        public ElementDefinition(int elementId)
        {
            ElementId = elementId;
        }

        public Component ToComponent()
        {
            return new Component()
            {
                SymbolId = SymbolId,
                Name = ElementName,
                FamilyName = FamilyName,
                Mesh = Mesh,
                CategoryName = CategoryName,
                CategoryId = CategoryId
            };
        }
    }

    public class Component
    {

        public int SymbolId { get; set; }

        public string Name { get; set; }

        public string FamilyName { get; set; }

        public int CategoryId = 0;
        public string CategoryName = string.Empty;

        public WMesh Mesh;

        public List<Instance> Instances = new List<Instance>();

        public Component()
        {
            SymbolId = 0;
            Name = string.Empty;
            FamilyName = string.Empty;
            Mesh = new WMesh();
        }

        public string FullName
        {
            get {
                if (FamilyName.Trim() == Name.Trim())
                {
                    return Name;
                }
                else
                {
                    string fullName = string.Format("{0} {1}", FamilyName, Name);
                    return fullName.Trim();
                }  
            }
        }
    }

    class SymbolDefinition
    {
        public int symbolId;

        public ElementDefinition elementDefinition;

        public List<NestedSymbolDefinition> nestedSymbols = new List<NestedSymbolDefinition>();

        public SymbolDefinition(int symbolId, ElementDefinition elementDefinition)
        {
            this.symbolId = symbolId;
            this.elementDefinition = elementDefinition;
        }
    }

    class NestedSymbolDefinition
    {
        public Transform transform;
        public SymbolDefinition symbol;

        public NestedSymbolDefinition(Transform transform, SymbolDefinition symbol)
        {
            this.transform = transform;
            this.symbol = symbol;
        }
    }

    class SymbolCreationInfo
    {
        public SymbolDefinition definition;
        public WMesh mesh;
        public Transform transform;

        public SymbolCreationInfo(SymbolDefinition definition, Transform transform)
        {
            this.definition = definition;
            this.transform = transform;
            this.mesh = new WMesh();
        }
    }

    public class SymbolHelper
    {
        private List<Component> components = new List<Component>();

        private Dictionary<int, SymbolDefinition> symbolDefinitionTable = new Dictionary<int, SymbolDefinition>();

        private Dictionary<int, WMesh> symbolMeshTable = new Dictionary<int, WMesh>();


        private Stack<SymbolCreationInfo> symbolStack = new Stack<SymbolCreationInfo>();

        private RPCHelper rpcHelper = new RPCHelper();

        public SymbolHelper(List<Component> _components)
        {
            components = _components;
            symbolStack.Push(null);
        }

        public bool IsSymbolDefined(int symbolId)
        {
            return symbolDefinitionTable.ContainsKey(symbolId);
        }

        public WMesh GetSymbolMesh()
        {
            var symbolInfo = symbolStack.Peek();
            return symbolInfo == null ? null : symbolInfo.mesh;
        }

        public void BeginSymbol(int symbolId, Transform transform, ElementDefinition elementDefinition)
        {
            symbolStack.Push(new SymbolCreationInfo(new SymbolDefinition(symbolId, elementDefinition), transform));
        }

        public void EndSymbol(View3D view, Element element)
        {
            SymbolCreationInfo symbolInfo = symbolStack.Pop();

            if (symbolInfo.definition.elementDefinition.hasRPC)
            {
                rpcHelper.ExportMeshForSymbol(view, element, symbolInfo.mesh, symbolInfo.transform.Inverse);
            }

            if (symbolInfo.mesh.Faces.Count != 0)
                symbolMeshTable.Add(symbolInfo.definition.symbolId, symbolInfo.mesh);
            // A symbol without faces of its own still places the symbols nested in it.
            if (symbolInfo.mesh.Faces.Count != 0 || symbolInfo.definition.nestedSymbols.Count != 0)
            {
                symbolDefinitionTable.Add(symbolInfo.definition.symbolId, symbolInfo.definition);
                CreateSymbolInstance(symbolInfo.definition, element.Id.IntegerValue, symbolInfo.transform);
            }
        }

        public void CreateSymbolInstance(int symbolId, int elementId, Transform transform)
        {
            SymbolDefinition symbol;
            symbolDefinitionTable.TryGetValue(symbolId, out symbol);
            CreateSymbolInstance(symbol, elementId, transform);
        }

        void CreateSymbolInstance(SymbolDefinition symbol, int elementId, Transform transform)
        {
            var symbolInfo = symbolStack.Peek();
            if (symbolInfo != null)
            {
                symbolInfo.definition.nestedSymbols.Add(new NestedSymbolDefinition(transform, symbol));
            }
            else
            {
                Component component = components.Find(x => x.SymbolId == symbol.symbolId);
                if (component == null)
                {
                    component = new Component();
                }
                component.SymbolId = symbol.symbolId;
                component.CategoryId = symbol.elementDefinition.CategoryId;
                component.CategoryName = symbol.elementDefinition.CategoryName;
                component.Name = symbol.elementDefinition.ElementName;
                component.FamilyName = symbol.elementDefinition.FamilyName;

                WMesh mesh;
                if (symbolMeshTable.TryGetValue(symbol.symbolId, out mesh))
                {
                    component.Mesh = mesh;
                    component.Instances.Add(new Instance(elementId, transform, "Symbol instance"));
                    if (components.Find(x => x.SymbolId == symbol.symbolId) == null)
                        components.Add(component);
                }
                foreach (NestedSymbolDefinition nested in symbol.nestedSymbols)
                {
                    CreateSymbolInstance(nested.symbol, elementId, transform * nested.transform);
                }
            }
        }
    }
}
