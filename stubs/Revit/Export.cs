// Stand-in for the Revit API (CustomExporter and IExportContext): walks a document's elements, in id order, and their geometry, with Revit's names.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB
{
    public enum RenderNodeAction { Proceed, Skip }

    public enum DistributionOfNormals { AtEachPoint, OnePerFace, OnEachFacet }

    public abstract class RenderNode
    {
        public string NodeName { get; protected set; } = string.Empty;
    }

    public class ViewNode : RenderNode
    {
        internal ViewNode() { }
        public int LevelOfDetail { get; set; } = -1;
    }

    public class GroupNode : RenderNode
    {
        readonly Transform transform;
        readonly ElementId symbolId;
        internal GroupNode(ElementId symbolId, Transform transform) { this.symbolId = symbolId; this.transform = transform; }
        public Transform GetTransform() => transform;
        public ElementId GetSymbolId() => symbolId;
    }

    public class InstanceNode : GroupNode
    {
        internal InstanceNode(ElementId symbolId, Transform transform) : base(symbolId, transform) { }
    }

    public class LinkNode : GroupNode
    {
        readonly Document document;
        internal LinkNode(ElementId symbolId, Transform transform, Document document) : base(symbolId, transform) { this.document = document; }
        public Document GetDocument() => document;
    }

    public class FaceNode : RenderNode { }
    public class RPCNode : RenderNode { }
    public class LightNode : RenderNode { }

    /// <summary>The material of the geometry that follows: the element's Material and any appearance override.</summary>
    public class MaterialNode : RenderNode
    {
        readonly Asset appearance;
        readonly Asset appearanceOverride;

        internal MaterialNode(Document document, Mesh mesh)
        {
            MaterialId = mesh.MaterialElementId;
            appearanceOverride = mesh.AppearanceOverride;
            var material = document.GetElement(MaterialId) as Material;
            if (material == null)
                return;
            NodeName = material.Name;
            Color = material.Color;
            Transparency = material.Transparency / 100.0;
            Smoothness = material.Smoothness;
            Glossiness = material.Shininess;
            appearance = (document.GetElement(material.AppearanceAssetId) as AppearanceAssetElement)?.GetRenderingAsset();
        }

        public ElementId MaterialId { get; }
        public Color Color { get; } = Color.InvalidColorValue;
        public double Transparency { get; }
        public int Smoothness { get; }
        public int Glossiness { get; }
        public string ThumbnailFile { get; } = string.Empty;
        public bool HasOverriddenAppearance => appearanceOverride != null;
        public Asset GetAppearance() => appearance;
        public Asset GetAppearanceOverride() => appearanceOverride;
    }

    public class PolymeshFacet
    {
        readonly int[] vertices;
        internal PolymeshFacet(int[] vertices) { this.vertices = vertices; }
        public IList<int> GetVertices() => vertices;
    }

    /// <summary>A mesh handed to the context; normals computed from its triangles as its distribution says.</summary>
    public class PolymeshTopology
    {
        readonly Mesh mesh;

        internal PolymeshTopology(Mesh mesh) { this.mesh = mesh; }

        public DistributionOfNormals DistributionOfNormals => mesh.DistributionOfNormals;
        public IList<XYZ> GetPoints() => mesh.Vertices;
        public IList<PolymeshFacet> GetFacets() => mesh.Triangles.Select(t => new PolymeshFacet(t)).ToList();
        public IList<UV> GetUVs() => mesh.UVs ?? new List<UV>();

        /// <summary>
        /// In this stub, normals come from the triangles: each point gets the normalized sum of the
        /// unit normals of the facets that use it; Revit gives the surface's own normals.
        /// </summary>
        public IList<XYZ> GetNormals()
        {
            var faceNormals = mesh.Triangles.Select(t =>
                (mesh.Vertices[t[1]] - mesh.Vertices[t[0]]).CrossProduct(mesh.Vertices[t[2]] - mesh.Vertices[t[0]]).Normalize()).ToList();
            switch (DistributionOfNormals)
            {
                case DistributionOfNormals.OnePerFace:
                    return faceNormals.Take(1).ToList();
                case DistributionOfNormals.AtEachPoint:
                    return mesh.Vertices.Select((p, i) => mesh.Triangles.Select((t, f) => t.Contains(i) ? faceNormals[f] : XYZ.Zero)
                        .Aggregate(XYZ.Zero, (a, n) => a + n).Normalize()).ToList();
                default:
                    return faceNormals;
            }
        }
    }

    public interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        RenderNodeAction OnFaceBegin(FaceNode node);
        void OnFaceEnd(FaceNode node);
        void OnRPC(RPCNode node);
        void OnLight(LightNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology node);
    }

    /// <summary>
    /// Sends a view's model to an export context: Start, the view, then each element with its
    /// geometry (materials before polymeshes, instances, links, RPC content), then Finish.
    /// </summary>
    public class CustomExporter
    {
        readonly Document document;
        readonly IExportContext context;

        public CustomExporter(Document document, IExportContext context)
        {
            this.document = document;
            this.context = context;
        }

        /// <summary>
        /// This is not read here, so curves and other geometric objects are never exported; Revit
        /// uses it to decide whether they are included.
        /// </summary>
        public bool IncludeGeometricObjects { get; set; } = true;
        public bool ShouldStopOnError { get; set; } = true;

        public void Export(View view)
        {
            try
            {
                if (!context.Start())
                    return;
                if (context.OnViewBegin(new ViewNode()) == RenderNodeAction.Proceed)
                    ExportElements(document);
                context.OnViewEnd(view.Id);
                context.Finish();
            }
            catch (Exception e) when (ShouldStopOnError && !(e is Exceptions.ExternalApplicationException))
            {
                throw new Exceptions.ExternalApplicationException(e.Message);
            }
        }

        void ExportElements(Document doc)
        {
            // Every element of the document that has geometry, and every link, is walked in id
            // order; the view is used only for OnViewEnd, whereas Revit exports what the view
            // shows.
            foreach (var element in doc.Elements.Where(e => e.Geometry != null || e is RevitLinkInstance).ToList())
            {
                if (context.IsCanceled())
                    return;
                if (context.OnElementBegin(element.Id) == RenderNodeAction.Proceed)
                {
                    var link = element as RevitLinkInstance;
                    if (link != null)
                    {
                        var node = new LinkNode(element.GetTypeId(), link.GetTotalTransform(), link.GetLinkDocument());
                        if (context.OnLinkBegin(node) == RenderNodeAction.Proceed)
                            ExportElements(link.GetLinkDocument());
                        context.OnLinkEnd(node);
                    }
                    else
                    {
                        var category = element.Category?.Id.IntegerValue;
                        bool rpc = category == (int)BuiltInCategory.OST_Entourage || category == (int)BuiltInCategory.OST_Planting;
                        ExportGeometry(doc, element.Geometry, rpc);
                    }
                }
                context.OnElementEnd(element.Id);
            }
        }

        /// <summary>
        /// Faces and lights are never reported here, so OnFaceBegin, OnFaceEnd and OnLight are
        /// never called; Revit calls them for faces and lights it meets.
        /// </summary>
        void ExportGeometry(Document doc, GeometryElement geometry, bool rpc)
        {
            foreach (var geometryObject in geometry)
            {
                if (geometryObject is GeometryInstance instance)
                {
                    var node = new InstanceNode(instance.Symbol.Id, instance.Transform);
                    if (context.OnInstanceBegin(node) == RenderNodeAction.Proceed)
                        ExportGeometry(doc, instance.GetSymbolGeometry(), rpc);
                    context.OnInstanceEnd(node);
                }
                else if (geometryObject is GeometryElement nested)
                {
                    ExportGeometry(doc, nested, rpc);
                }
                else if (geometryObject is Mesh mesh)
                {
                    if (rpc)
                    {
                        context.OnRPC(new RPCNode());
                        continue;
                    }
                    context.OnMaterial(new MaterialNode(doc, mesh));
                    context.OnPolymesh(new PolymeshTopology(mesh));
                }
            }
        }
    }
}
