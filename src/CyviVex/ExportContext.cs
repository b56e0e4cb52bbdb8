/*
 * Walks a Revit 3D view as an IExportContext, collects each visible element's triangles and
 * materials into components, and on Finish writes a GLB file, a JSON file of BIM data and an
 * export metric. Revit drives the callbacks: Start, then per element OnElementBegin,
 * OnInstanceBegin/OnLinkBegin, OnMaterial and OnPolymesh, then the matching End calls, and finally
 * Finish. The document, transform and element stacks carry the current context between callbacks.
 * OnMaterial sets currentMaterialId, which OnPolymesh then uses to file triangles. Instanced
 * family geometry goes through SymbolHelper and is stored once per symbol. Other geometry is baked
 * into world coordinates per element.
 */
using Autodesk.Revit.DB;
using GLTF.Schema;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CyviVex.Geometry;

namespace CyviVex
{
    /// <summary>
    /// One triangle given as three indices into its mesh's vertex list; OnPolymesh offsets the
    /// polymesh-local indices so that they index the whole mesh.
    /// </summary>
    public class WFace
    {
        public int Index0 { get; set; }
        public int Index1 { get; set; }
        public int Index2 { get; set; }
    }

    public class ExportContext : IExportContext
    {
        /// <summary>
        /// Static, so every ExportContext shares it; the constructor clears it and reseeds it with
        /// the default material, and entries are keyed by Revit material id.
        /// </summary>
        public static List<MaterialExport> MaterialExports = new List<MaterialExport>();

        /// <summary>
        /// OnMaterial falls back to this id when the node has no valid material or the id does not
        /// resolve to a Material.
        /// </summary>
        public const int DEFAULT_MATERIALID = 0;

        private ExportSettings settings;
        private SymbolHelper symbolHelper;
        private RPCHelper rpcHelper;
        private MaterialHelper materialHelper;
        private DecalHelper decalHelper;
        /// <summary>
        /// Set only when the view's section box is active; OnElementBegin checks it for null before
        /// use.
        /// </summary>
        private BoundingBoxIsInsideFilter sectionBoxFilter;

        /// <summary>
        /// Material id from the latest OnMaterial call; OnPolymesh files the following triangles
        /// under this key in mesh.Faces.
        /// </summary>
        private int currentMaterialId = 0;
        /// <summary>
        /// Computed once in the constructor and reported in both the GLB metadata and the metrics.
        /// </summary>
        private int elementCount = 0;

        /// <summary>
        /// Set when OnInstanceBegin skipped an already defined symbol, so the matching
        /// OnInstanceEnd returns early without ending a symbol or popping a transform.
        /// </summary>
        private bool skipInstanceEnd;

        /// <summary>
        /// collects the categories bound to the project parameter whose name
        /// contains "wild" and "mov"; those categories are exported as movable
        /// </summary>
        private void ProcessExportableCategories()
        {
            // Walks every parameter binding in the exported document. Linked documents are not
            // searched.
            var directBinding = settings.Document.ParameterBindings;
            if (directBinding != null)
            {
                var iterator = directBinding.ForwardIterator();
                iterator.Reset();
                while (iterator.MoveNext())
                {
                    Definition definition = iterator.Key;
                    // The name is trimmed and lowercased, so the match ignores case: "
                    // Wild_Movable " becomes "wild_movable", which contains both parts.
                    var paramName = definition.Name.Trim().ToLower();
                    if (paramName.Contains("wild") &&
                        paramName.Contains("mov"))
                    {
                        ElementBinding elementBinding = iterator.Current as ElementBinding;
                        var categoryIterator = elementBinding.Categories.ForwardIterator();
                        categoryIterator.Reset();
                        while (categoryIterator.MoveNext())
                        {
                            Category category = categoryIterator.Current as Category;
                            // If several matching parameters bind the same category, its id is
                            // added more than once; Contains still works, but the "movable" metric
                            // counts the repeats.
                            exportable.Add(category.Id.IntegerValue);
                        }
                    }
                }
            }
        }


        #region internal

        /// <summary>
        /// Top is the document used to resolve element and material ids. The root document sits at
        /// the bottom, and OnLinkBegin/OnLinkEnd push and pop linked documents.
        /// </summary>
        private Stack<Document> documentStack = new Stack<Document>();
        /// <summary>
        /// Top is the element receiving geometry. Start pushes a null sentinel, which OnElementEnd
        /// treats as the bottom.
        /// </summary>
        private Stack<ElementDefinition> elementStack = new Stack<ElementDefinition>();

        /// <summary>
        /// containing every transform from LinkNode, InstanceNode
        /// </summary>
        private Stack<Transform> transformStack = new Stack<Transform>();

        /// <summary>
        /// Filled by OnElementEnd, the RPC and decal helpers, and by SymbolHelper, which is given
        /// this same list. Finish groups all of them by category.
        /// </summary>
        private List<Component> components = new List<Component>();
        /// <summary>
        /// Ids of elements already exported as decal components, so each one is exported at most
        /// once.
        /// </summary>
        private List<int> decals = new List<int>();
        /// <summary>
        /// BIM records gathered in OnElementBegin and written as JSON at the end of Finish.
        /// </summary>
        private List<BimDocument> bimData = new List<BimDocument>();

        private Stopwatch stopwatch = new Stopwatch();

        /// <summary>
        /// Category ids whose groups are flagged movable in the GLB; filled only in Finish.
        /// </summary>
        private List<int> exportable = new List<int>();

        /// <summary>
        /// Sent as the "teamid" tag on the export metric.
        /// </summary>
        private string teamId = string.Empty;
        #endregion internal

        #region init
        /// <summary>
        /// Resets the per-export state and seeds the default material before Revit starts the
        /// traversal.
        /// </summary>
        public ExportContext(ExportSettings _settings, string teamId)
        {
            settings = _settings;
            this.teamId = teamId;

            // BoundingBoxIsInsideFilter passes only elements lying entirely inside the section
            // box's world-aligned outline.
            if (settings.View3D.IsSectionBoxActive)
                sectionBoxFilter = new BoundingBoxIsInsideFilter(OutlineFromSectionBox(settings.View3D.GetSectionBox()));

            // The collector is limited to the view's id, so this counts the elements visible in
            // the export view.
            elementCount = new FilteredElementCollector(settings.Document, settings.View3D.Id).GetElementCount();

            documentStack.Clear();
            transformStack.Clear();
            // The static list would otherwise keep the materials of an earlier export.
            MaterialExports.Clear();
            exportable.Clear();
            decals.Clear();

            symbolHelper = new SymbolHelper(components);
            rpcHelper = new RPCHelper();
            materialHelper = new MaterialHelper();
            decalHelper = new DecalHelper();

            // Root document at the bottom of the stack. OnLinkEnd pops only the documents that
            // OnLinkBegin pushed.
            documentStack.Push(settings.Document);

            // Neutral grey (100,100,100), fully rough and non-metallic, registered under id 0.
            MaterialExport defaultMaterial = new MaterialExport()
            {
                Id = DEFAULT_MATERIALID,
                Name = "Default Material",
                MaterialType = MaterialType.Color,
                ColorR = 100,
                ColorG = 100,
                ColorB = 100,
                ColorA = 0,

                Roughness = 1,
                Metallic = 0,
                DoubleSided = false
            };
            MaterialExports.Add(defaultMaterial);
        }

        /// <summary>
        /// Called by Revit before the traversal; returning true lets the export go ahead.
        /// </summary>
        public bool Start()
        {
            
            // The folder is created before any output is written; IO failures are rethrown with
            // the path in the message.
            CreateOutputDestination(settings.SavePath);

            stopwatch.Start();

            // Identity at the bottom lets OnInstanceBegin and OnLinkBegin always Peek and
            // multiply.
            transformStack.Push(Transform.Identity);
            // Null sentinel; OnElementEnd stops at it, and link instances never push above it.
            elementStack.Push(null);

            return true;
        }

        /// <summary>
        /// Decides which categories are movable, groups components by category, writes the GLB and
        /// the metric, then writes the BIM JSON.
        /// </summary>
        public void Finish()
        {
            // Runs after the traversal, so the movable flags set below reflect the parameter
            // bindings as they are now.
            ProcessExportableCategories();

            // When no matching project parameter binds any categories, furniture and furniture
            // systems are treated as movable.
            if (exportable.Count == 0)
            {
                exportable.Add((int)BuiltInCategory.OST_Furniture);
                exportable.Add((int)BuiltInCategory.OST_FurnitureSystems);
            }

            // Key is the category id. The value holds the category name, the movable flag and the
            // components in that category.
            var collect = new Dictionary<int, Tuple<string, bool, List<Component>>>();

            // Lookup by id makes grouping work in any order. The sort fixes the order in which
            // groups are first created and in which components are appended to each group.
            components.Sort((x, y) => x.CategoryName.CompareTo(y.CategoryName));
            foreach (var component in components)
            {
                // sort already done, we just need group them
                Tuple<string, bool, List<Component>> tuple;
                // The first component of a category creates its group and fixes the group's
                // movable flag.
                if (!collect.TryGetValue(component.CategoryId, out tuple))
                {
                    tuple = new Tuple<string, bool, List<Component>>(
                        component.CategoryName,
                        exportable.Contains(component.CategoryId),
                        new List<Component>()
                        );
                    collect.Add(component.CategoryId, tuple);
                    
                }
                tuple.Item3.Add(component);
            }

            // Elapsed time covers Start up to here. Writing the GLB and the BIM JSON are not
            // included.
            stopwatch.Stop();

            var revitMetaData = new Dictionary<string, object>
            {
                { "elementCount", elementCount },
                { "elapsed", stopwatch.ElapsedMilliseconds }
            };

            // An unsaved document has an empty PathName, and then no importFilename entry is
            // added.
            if (!string.IsNullOrEmpty(settings.Document.PathName))
            {
                revitMetaData.Add("importFilename", Path.GetFileName(settings.Document.PathName));
            }

            foreach (var meta in revitMetaData)
            {
                Serilog.Log.Information(string.Format("{0} {1}", meta.Key, meta.Value));
            }

            // SaveGLB's returned Length is recorded as the "glb" metric.
            GLTFExporter exporter = new GLTFExporter(collect, MaterialExports, revitMetaData);
            var glbInfo = exporter.SaveGLB(settings.SavePath, settings.FileName);

            var metrics = new Dictionary<string, object>
            {
                { "elements", elementCount },
                { "elapsed", stopwatch.ElapsedMilliseconds },
                { "glb" , glbInfo.Length },
                { "movable" , exportable.Count },
                { "materials" , MaterialExports.Count }
            };
            var metricsTag = new Dictionary<string, string>
            {
                { "teamid" , teamId }
            };

            // Writes one "revit_export" point tagged with the team id.
            InfluxDB.Collector.Metrics.Write("revit_export", metrics, metricsTag);


            // clear exportedComponents
            collect = null;
            // Drops the component list, so this context cannot run another export after Finish.
            components = null;

            // The BIM JSON is written last, with the same base name as the output file.
            ExportBIMData(bimData);
        }

        /// <summary>
        /// Serializes each BimDocument as {"wid": ..., "wdoc": {"wname": ..., key: object, ...}}
        /// and writes the array compactly. The output file uses FileName with its extension
        /// swapped, so "model.glb" becomes "model.json".
        /// </summary>
        void ExportBIMData(List<BimDocument> bimData)
        {
            var arr = new JArray();
            foreach (var data in bimData)
            {
                JObject o = new JObject();
                o["wid"] = data.wid;

                var elementInfo = new JObject();
                elementInfo["wname"] = data.wname;

                foreach (var info in data.wdoc)
                {
                    // JObject.FromObject needs each value to serialize as a JSON object, not as a
                    // primitive or an array.
                    elementInfo[info.Key] = JObject.FromObject(info.Value);
                }

                o["wdoc"] = elementInfo;

                arr.Add(o);
            }

            string json = arr.ToString(Newtonsoft.Json.Formatting.None);
            File.WriteAllText(Path.Combine(settings.SavePath, Path.ChangeExtension(settings.FileName, ".json")), json);

            arr = null;
        }


        void ValidateOutputData()
        {
            string pathGltf = Path.Combine(settings.SavePath, Path.ChangeExtension(settings.FileName, ".gltf"));
            string pathJson = Path.Combine(settings.SavePath, Path.ChangeExtension(settings.FileName, ".json"));

            GLTFProperty.RegisterExtension(new WildLayerExtensionFactory());
            GLTFRoot root;
            using (FileStream sourceStream = File.OpenRead(pathGltf))
            {
                GLTF.GLTFParser.ParseJson(sourceStream, out root, 0, false);
            }

            var text = File.ReadAllText(pathJson);

            var json = Newtonsoft.Json.JsonConvert.DeserializeObject(text);

            var layerExt = root.Extensions[WildLayerExtension.EXTENSION_NAME] as WildLayerExtension;
            foreach (var layer in layerExt.layers)
            {
            }
            foreach (var node in root.Nodes)
            {
                if (node.Children != null)
                {
                    var ext = node.Extensions[WildLayerExtension.EXTENSION_NAME];
                    foreach (var child in node.Children)
                    {
                        var childNode = root.Nodes[child.Id];
                        if (childNode.Extras != null)
                        {
                            var element = childNode.Extras.Value<int>("elementId");
                        }
                    }
                }
            }
        }


        #endregion init

        #region IExportContext interface

        /// <summary>
        /// Revit polls this during export; returning false lets the traversal always run to the
        /// end.
        /// </summary>
        public bool IsCanceled()
        {
            // never cancel
            return false;
        }

        #region NodeExports

        /// <summary>
        /// Returns Skip for missing or hidden elements. Link instances return Proceed without being
        /// pushed; OnLinkBegin sets up their document and transform. Every other element is pushed
        /// so that its geometry collects in its own definition.
        /// </summary>
        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            var element = GetElement(elementId);
            if (element == null)
            {
                return RenderNodeAction.Skip;
            }

            if (IsHidden(element))
            {
                return RenderNodeAction.Skip;
            }

            if (element is RevitLinkInstance)
            {
                return RenderNodeAction.Proceed;
            }

            // Pushed here and popped by OnElementEnd after matching ids.
            ElementDefinition exportedElement = new ElementDefinition(element.Id.IntegerValue);
            elementStack.Push(exportedElement);

            // Export element name
            exportedElement.ElementName = element.Name;

            // Export family name
            var elementType = GetElement(element.GetTypeId()) as ElementType;

            // An element without a type falls back to its category name, or to "Generic Models"
            // when it has no category.
            if (elementType != null)
            {
                exportedElement.FamilyName = elementType.FamilyName;
            }
            else
            {
                exportedElement.FamilyName = (element.Category != null) ? element.Category.Name : "Generic Models";
            }

            // Export category
            if (element.Category != null)
            {
                // The category id later decides the GLB grouping and whether the element counts as
                // movable.
                exportedElement.CategoryId = element.Category.Id.IntegerValue;
                exportedElement.CategoryName = element.Category.Name;
            }
            else
            {
                // Elements without a category are grouped with generic models.
                exportedElement.CategoryId = (int)BuiltInCategory.OST_GenericModel;
                exportedElement.CategoryName = "Generic Models";
            }

            // check if the element has modified geometry
            // disable instancing in that case
            FamilyInstance instance = element as FamilyInstance;
            // An instance with modified geometry cannot share its symbol's geometry, so it is
            // baked per element.
            if (instance != null && instance.HasModifiedGeometry())
            {
                exportedElement.AllowsInstancing = false;
            }
            // Entourage, planting and walls are never exported as symbol instances.
            if (exportedElement.CategoryId == (int)BuiltInCategory.OST_Entourage
                || exportedElement.CategoryId == (int)BuiltInCategory.OST_Planting
                || exportedElement.CategoryId == (int)BuiltInCategory.OST_Walls)
            {
                // workaround
                exportedElement.AllowsInstancing = false;
            }

            // elements not fully enclosed by the active section box are not instanced
            if (sectionBoxFilter != null && !sectionBoxFilter.PassesFilter(element))
            {
                // An instance cut by the section box must not reuse its full symbol geometry, so
                // it is baked.
                exportedElement.AllowsInstancing = false;
            }


            #region extra

            // Any exception is swallowed, so an element whose type has no decal file reference
            // keeps hasDecal false and the export continues.
            try
            {
                ExternalFileReference fileReference = elementType.GetExternalFileReference();
                if (fileReference.ExternalFileReferenceType == ExternalFileReferenceType.DecalFile)
                {
                    exportedElement.hasDecal = true;
                }
            }
            catch (Exception)
            {
            }

            // Views and cameras get no BIM record.
            if (exportedElement.CategoryId != (int)BuiltInCategory.OST_Views && exportedElement.CategoryId != (int)BuiltInCategory.OST_Cameras)
            {
                // For example, FamilyName "Desk" with ElementName "1200x600" gives "Desk
                // 1200x600", while FamilyName and ElementName both "Basic Wall" give just "Basic
                // Wall".
                var familyType = exportedElement.ElementName.Trim();
                if (exportedElement.FamilyName.Trim() != exportedElement.ElementName.Trim())
                {
                    familyType = $"{exportedElement.FamilyName} {exportedElement.ElementName}".Trim();
                }

                // The record is looked up in the current top document, which is the linked
                // document while inside a link.
                var bim = BimHelper.GetBimDocument(documentStack.Peek(), familyType, GetElement(instance != null ? instance.Id : elementId));
                if (bim != null)
                {
                    bimData.Add(bim);
                }
            }
            #endregion extra

            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// Elements that were never pushed (skipped elements and link instances) fail the null or
        /// id check, so the stack stays unchanged for them.
        /// </summary>
        public void OnElementEnd(ElementId elementId)
        {
            // any and all instance nodes have to be popped
            // otherwise the transform of elements is off

            ElementDefinition exportedElement = elementStack.Peek();
            if (exportedElement == null)
                return;
            if (exportedElement.ElementId != elementId.IntegerValue)
                return;

            elementStack.Pop();

            // An RPC element that opened no symbol and produced no triangles is exported by
            // rpcHelper with an identity transform.
            if (exportedElement.hasRPC && exportedElement.SymbolId == 0 && exportedElement.Mesh.Faces.Count == 0)
            {
                var element = GetElement(elementId);
                var compo = rpcHelper.ExportAsComponent(settings.View3D, element, Transform.Identity);
                if (compo != null && compo.Instances.Count > 0)
                {
                    components.Add(compo);
                }
            }

            // If any material bucket has no faces, the element is not exported as baked geometry
            // and goes to the decal branch instead.
            bool checkMaterial = true;
            foreach (var faces in exportedElement.Mesh.Faces)
            {
                if (faces.Value.Count == 0)
                    checkMaterial = false;
            }
                

            if (exportedElement.Mesh.Faces.Count > 0 && checkMaterial)
            {
                // Vertices were already transformed to world space in OnPolymesh, so the single
                // instance uses the identity transform.
                var exportedComponent = exportedElement.ToComponent();
                exportedComponent.Instances.Add(new Instance(exportedElement.ElementId, Transform.Identity, "ElementEnd"));
                components.Add(exportedComponent);
            }
            else
            {
                int materialId;
                // The decal path needs the element flagged as a decal, not yet exported as one,
                // and an entry for its id in decalHelper.DecalDictionary.
                if (exportedElement.hasDecal && !decals.Contains(exportedElement.ElementId) && decalHelper.DecalDictionary.TryGetValue(elementId, out materialId))
                {
                    var element = GetElement(elementId);
                    // Uses the current top transform, which is the link transform when inside a
                    // link.
                    var compo = decalHelper.ExportAsComponent(settings.View3D, element, materialId, transformStack.Peek());
                    if (compo != null && compo.Instances.Count > 0)
                    {
                        components.Add(compo);
                        decals.Add(element.Id.IntegerValue);
                    }
                }
            }
        }

        /// <summary>
        /// Appends the polymesh's vertices, transformed by the top transform, to the current mesh
        /// (the open symbol mesh, else the element mesh), and adds its triangles to the bucket for
        /// currentMaterialId.
        /// </summary>
        public void OnPolymesh(PolymeshTopology polymesh)
        {
            var facets = polymesh.GetFacets();
            if (facets.Count == 0)
                return;

            var element = elementStack.Peek();

            var mesh = GetCurrentMesh();
            var transform = transformStack.Peek();

            var vertices = polymesh.GetPoints();
            var normals = polymesh.GetNormals();
            var textureCoordinates = polymesh.GetUVs();

            // For example, if the mesh already has 120 vertices, a local facet (0,1,2) becomes
            // (120,121,122).
            var indexOffset = mesh.Vertices.Count;

            // process vertices
            for (int v = 0; v < vertices.Count; v++)
            {
                var outputVertex = new WVertex();
                outputVertex.Position = transform.OfPoint(vertices[v]);

                // For OnEachFacet no normal is set here; it stays null until the facet loop
                // assigns one per facet.
                switch (polymesh.DistributionOfNormals)
                {
                    case DistributionOfNormals.OnePerFace:
                        // OnePerFace gives every vertex the single normal at index 0.
                        outputVertex.Normal = transform.OfVector(normals[0]).Normalize();
                        break;

                    case DistributionOfNormals.AtEachPoint:
                        // note: there appears to be some sort of bug in the Revit exporter API, in that
                        // it returns the transformed normals, also in the local space (despite what the
                        // documentation says). the normals fed to OnPolymesh are definitely different for
                        // instances as opposed to for their non-transformed prototypes. this is why we need
                        // to transform the normals here
                        outputVertex.Normal = transform.OfVector(normals[v]).Normalize();
                        break;
                }

                // UVs are copied only when the polymesh provides them, one per point.
                if (textureCoordinates.Count != 0)
                    outputVertex.UV = new UV(textureCoordinates[v].U, textureCoordinates[v].V);
                mesh.Vertices.Add(outputVertex);
            }

            List<WFace> wFaces;
            // One face list per material id, so a mesh can hold triangles for several materials.
            if (!mesh.Faces.TryGetValue(currentMaterialId, out wFaces))
            {
                wFaces = new List<WFace>();
                mesh.Faces.Add(currentMaterialId, wFaces);
            }
            // process facets
            for (int f = 0; f < facets.Count; f++)
            {
                var facet = facets[f];

                // coming back with local indices, need to offset
                var localIndices = facet.GetVertices();
                var wFace = new WFace();
                wFace.Index0 = localIndices[0] + indexOffset;
                wFace.Index1 = localIndices[1] + indexOffset;
                wFace.Index2 = localIndices[2] + indexOffset;

                // create new vertices for each face in OnEachFacet mode by adding a new vertex
                // with the same position but a different normal
                if (polymesh.DistributionOfNormals == DistributionOfNormals.OnEachFacet)
                {
                    var facetNormal = transform.OfVector(normals[f]).Normalize();

                    if (mesh.Vertices[wFace.Index0].Normal == null)
                    {
                        mesh.Vertices[wFace.Index0].Normal = facetNormal;
                    }
                    else
                    {
                        var dupVertex = mesh.Vertices[wFace.Index0].Copy();
                        dupVertex.Normal = facetNormal;
                        mesh.Vertices.Add(dupVertex);
                        wFace.Index0 = mesh.Vertices.Count - 1;
                    }

                    if (mesh.Vertices[wFace.Index1].Normal == null)
                    {
                        mesh.Vertices[wFace.Index1].Normal = facetNormal;
                    }
                    else
                    {
                        var dupVertex = mesh.Vertices[wFace.Index1].Copy();
                        dupVertex.Normal = facetNormal;
                        mesh.Vertices.Add(dupVertex);
                        wFace.Index1 = mesh.Vertices.Count - 1;
                    }

                    if (mesh.Vertices[wFace.Index2].Normal == null)
                    {
                        mesh.Vertices[wFace.Index2].Normal = facetNormal;
                    }
                    else
                    {
                        var dupVertex = mesh.Vertices[wFace.Index2].Copy();
                        dupVertex.Normal = facetNormal;
                        mesh.Vertices.Add(dupVertex);
                        wFace.Index2 = mesh.Vertices.Count - 1;
                    }
                }

                wFaces.Add(wFace);
            }
        }

        /// <summary>
        /// Sets currentMaterialId for the following polymeshes and registers each material id in
        /// MaterialExports the first time it is seen.
        /// </summary>
        public void OnMaterial(MaterialNode node)
        {
            if (node.MaterialId == ElementId.InvalidElementId)
            {
                currentMaterialId = DEFAULT_MATERIALID;
                return;
            }

            currentMaterialId = node.MaterialId.IntegerValue;

            // The id is resolved in the current top document; an id that is not a Material falls
            // back to the default.
            if (!(documentStack.Peek().GetElement(node.MaterialId) is Material))
            {
                currentMaterialId = DEFAULT_MATERIALID;
                return;
            }

            // handle overrides of appearance properties ("By Color" etc.)
            if (node.HasOverriddenAppearance)
            {
                var appearance = node.GetAppearanceOverride();
                if (appearance != null)
                {
                    // Repeats while ExtractDecalMaterial returns true; it receives the appearance
                    // by ref, along with the decal helper and the material list.
                    while (materialHelper.ExtractDecalMaterial(
                        documentStack.Peek(), ref appearance, decalHelper, MaterialExports)) ;
                }
            }

            // Only the first node with a given id is composed; later nodes with the same id reuse
            // that entry.
            if (MaterialExports.Find(x => x.Id == currentMaterialId) != null)
                return;

            // handle all new materials
            MaterialExports.Add(
                materialHelper.ComposeMaterial(documentStack.Peek(), node)
            );
        }

        /// <summary>
        /// Raises the level of detail to ExportConstants.LEVEL_OF_DETAIL before Revit tessellates
        /// the view.
        /// </summary>
        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            // maximize LOD to have complete geometry
            node.LevelOfDetail = ExportConstants.LEVEL_OF_DETAIL;

            return RenderNodeAction.Proceed;
        }

        public void OnViewEnd(ElementId elementId)
        {
        }

        public RenderNodeAction OnFaceBegin(FaceNode node)
        {
            return RenderNodeAction.Proceed;
        }

        public void OnFaceEnd(FaceNode node)
        {
        }

        /// <summary>
        /// Handles three cases. A symbol seen before records one more instance and skips its
        /// geometry. A first-seen symbol opens a symbol in local space. A non-instancing element
        /// pushes the world transform so that its geometry is baked.
        /// </summary>
        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            // store transform of instance, this will then go onto a transform stack
            var t = transformStack.Peek() * node.GetTransform();

            var element = elementStack.Peek();
            if (element.AllowsInstancing)
            {
                // The instance is stored with its accumulated world transform t and its geometry
                // is not visited again.
                if (symbolHelper.IsSymbolDefined(node.GetSymbolId().IntegerValue))
                {
                    symbolHelper.CreateSymbolInstance(node.GetSymbolId().IntegerValue, element.ElementId, t);
                    skipInstanceEnd = true;
                    return RenderNodeAction.Skip;
                }

                //main instance of revit family
                element.SymbolId = node.GetSymbolId().IntegerValue;
                skipInstanceEnd = false;
                // The symbol is opened with its world transform, and identity is pushed so its
                // vertices are recorded in the symbol's local space. While it is open,
                // GetCurrentMesh returns the symbol mesh.
                symbolHelper.BeginSymbol(node.GetSymbolId().IntegerValue, t, element);
                transformStack.Push(Transform.Identity);
                return RenderNodeAction.Proceed;
            }
            else
            {
                // Pushing the accumulated transform bakes this instance's vertices into world
                // coordinates.
                transformStack.Push(t);
                return RenderNodeAction.Proceed;
            }
        }

        /// <summary>
        /// Mirrors OnInstanceBegin; every transform pushed there is popped here, except in the
        /// skipped-symbol case, where nothing was pushed.
        /// </summary>
        public void OnInstanceEnd(InstanceNode node)
        {
            var element = elementStack.Peek();
            if (element.AllowsInstancing)
            {
                if (skipInstanceEnd)
                {
                    skipInstanceEnd = false;
                    return;
                }

                // The symbol is closed before its identity transform is popped.
                symbolHelper.EndSymbol(settings.View3D, GetElement(new ElementId(element.ElementId)));
                transformStack.Pop();
            }
            else
            {
                transformStack.Pop();
            }
        }

        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            documentStack.Push(node.GetDocument());
            // The link's transform is combined with the parent's, so nested links accumulate.
            transformStack.Push(transformStack.Peek() * node.GetTransform());

            return RenderNodeAction.Proceed;
        }

        public void OnLinkEnd(LinkNode node)
        {
            documentStack.Pop();
            transformStack.Pop();
        }

        public void OnRPC(RPCNode node)
        {
            var element = elementStack.Peek();
            // OnElementEnd exports this element through rpcHelper if it produced no symbol and no
            // triangles.
            element.hasRPC = true;
        }

        public void OnLight(LightNode node)
        {
        }

        #endregion NodeExports

        #endregion IExportContext interface

        #region Helper methods

        /// <summary>
        /// While a symbol is open, geometry goes to the symbol mesh; otherwise it goes to the top
        /// element's mesh.
        /// </summary>
        private WMesh GetCurrentMesh()
        {
            var symbolMesh = symbolHelper.GetSymbolMesh();
            if (symbolMesh != null)
                return symbolMesh;

            return elementStack.Peek().Mesh;
        }

        /// <summary>
        /// Transforms all eight corners and grows an outline around them, giving a world-axis box.
        /// A rotated section box therefore yields a larger outline than the box itself.
        /// </summary>
        private Outline OutlineFromSectionBox(BoundingBoxXYZ sectionBox)
        {
            var min = sectionBox.Min;
            var max = sectionBox.Max;
            var transform = sectionBox.Transform;

            // Starts as a zero-size outline at the transformed min corner; the AddPoint calls
            // below expand it.
            var outline = new Outline(transform.OfPoint(min), transform.OfPoint(min));
            outline.AddPoint(transform.OfPoint(max));
            outline.AddPoint(transform.OfPoint(new XYZ(max.X, min.Y, min.Z)));
            outline.AddPoint(transform.OfPoint(new XYZ(max.X, min.Y, max.Z)));
            outline.AddPoint(transform.OfPoint(new XYZ(max.X, max.Y, min.Z)));
            outline.AddPoint(transform.OfPoint(new XYZ(min.X, min.Y, max.Z)));
            outline.AddPoint(transform.OfPoint(new XYZ(min.X, max.Y, min.Z)));
            outline.AddPoint(transform.OfPoint(new XYZ(min.X, max.Y, max.Z)));

            return outline;
        }

        /// <summary>
        /// Returns null for the invalid id; otherwise resolves the id in the current top document.
        /// </summary>
        private Element GetElement(ElementId elementId)
        {
            if (elementId == ElementId.InvalidElementId)
                return null;

            return documentStack.Peek().GetElement(elementId);
        }

        /// <summary>
        /// An element counts as hidden if it is hidden in the view or its category is hidden there.
        /// Elements that cannot be hidden, and elements with no category that are not hidden
        /// themselves, count as visible.
        /// </summary>
        private bool IsHidden(Element element)
        {
            try
            {

                if (!element.CanBeHidden(settings.View3D))
                    return false;

                if (element.IsHidden(settings.View3D))
                    return true;

                var category = element.Category;
                if (category == null)
                    return false;

                return category.get_AllowsVisibilityControl(settings.View3D)
                    && settings.View3D.GetCategoryHidden(category.Id);
            }
            catch (InvalidOperationException)
            {
                // An element whose visibility check throws is treated as hidden, so OnElementBegin
                // skips it.
                return true;
            }
        }

        /// <summary>
        /// Creates the folder when it is missing and rethrows an IOException with the path in the
        /// message.
        /// </summary>
        private void CreateOutputDestination(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
            catch (IOException ex)
            {
                throw new IOException("The output folder can't be created: " + path, ex);
            }
        }

        #endregion Helper methods
    }
}
