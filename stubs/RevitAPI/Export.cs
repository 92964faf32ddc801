/*
 * Stand-in of the Revit API (not Autodesk's code): the custom export of a view's geometry into an
 * IExportContext, and the options of Document.ExportImage.
 */
namespace Autodesk.Revit.DB
{
    public enum RenderNodeAction
    {
        Proceed,
        Skip,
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

    public class RenderNode
    {
    }

    public class ViewNode : RenderNode
    {
    }

    public class FaceNode : RenderNode
    {
    }

    public class RPCNode : RenderNode
    {
    }

    public class LightNode : RenderNode
    {
    }

    public class InstanceNode : RenderNode
    {
        readonly Transform transform;

        internal InstanceNode(Transform transform)
        {
            this.transform = transform;
        }

        public Transform GetTransform() => transform;
    }

    public class LinkNode : InstanceNode
    {
        readonly Document document;

        internal LinkNode(Transform transform, Document document)
            : base(transform)
        {
            this.document = document;
        }

        public Document GetDocument() => document;
    }

    public class MaterialNode : RenderNode
    {
        internal MaterialNode(ElementId materialId)
        {
            MaterialId = materialId;
        }

        public ElementId MaterialId { get; }
    }

    public class PolymeshFacet
    {
        internal PolymeshFacet(int[] vertices)
        {
            V1 = vertices[0];
            V2 = vertices[1];
            V3 = vertices[2];
        }

        public int V1 { get; }

        public int V2 { get; }

        public int V3 { get; }

        public IList<int> GetVertices() => new[] { V1, V2, V3 };
    }

    public class PolymeshTopology
    {
        readonly Mesh mesh;

        internal PolymeshTopology(Mesh mesh)
        {
            this.mesh = mesh;
        }

        public int NumberOfPoints => mesh.Points.Count;

        public int NumberOfUVs => mesh.Uvs.Count;

        public XYZ GetPoint(int index) => mesh.Points[index];

        public UV GetUV(int index) => mesh.Uvs[index];

        public IList<PolymeshFacet> GetFacets() => mesh.Facets.Select(f => new PolymeshFacet(f)).ToList();
    }

    // Walks the elements the view shows: for each, its meshes as a material node then a polymesh.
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
        /// Export never reads this. In Revit it decides whether an exception thrown by the context
        /// ends the export.
        /// </summary>
        public bool ShouldStopOnError { get; set; }

        public void Export(View view)
        {
            if (!context.Start())
            {
                return;
            }

            if (context.OnViewBegin(new ViewNode()) == RenderNodeAction.Proceed)
            {
                ExportElements(document, view.Id);
            }

            context.OnViewEnd(view.Id);
            context.Finish();
        }

        // A link instance's node is followed by the elements of its linked document.
        void ExportElements(Document source, ElementId viewId)
        {
            foreach (var element in new FilteredElementCollector(source, viewId).Where(e => e.meshes.Count > 0 || e is RevitLinkInstance))
            {
                if (context.IsCanceled())
                {
                    break;
                }

                if (context.OnElementBegin(element.Id) == RenderNodeAction.Proceed)
                {
                    if (element is RevitLinkInstance link)
                    {
                        // The link node's transform is always the identity, so linked geometry is
                        // not moved. Revit gives the link instance's placement.
                        var node = new LinkNode(Transform.Identity, link.LinkDocument);
                        if (context.OnLinkBegin(node) == RenderNodeAction.Proceed)
                        {
                            ExportElements(link.LinkDocument, viewId);
                        }

                        context.OnLinkEnd(node);
                    }

                    foreach (var mesh in element.meshes)
                    {
                        context.OnMaterial(new MaterialNode(mesh.MaterialId));
                        context.OnPolymesh(new PolymeshTopology(mesh));
                    }
                }

                context.OnElementEnd(element.Id);
            }
        }
    }

    public enum ImageFileType
    {
        PNG,
    }

    public enum ExportRange
    {
        VisibleRegionOfCurrentView,
        SetOfViews,
    }

    public class ImageExportOptions
    {
        internal IList<ElementId> views = new List<ElementId>();

        public ImageFileType HLRandWFViewsFileType { get; set; }

        public ImageFileType ShadowViewsFileType { get; set; }

        public ExportRange ExportRange { get; set; }

        public string FilePath { get; set; }

        public void SetViewsAndSheets(IList<ElementId> viewsAndSheets)
        {
            views = viewsAndSheets;
        }
    }
}
