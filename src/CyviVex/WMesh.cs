using GLTF.Schema;
using System.Collections.Generic;
using GLTF;

namespace CyviVex
{
    public class WMesh
    {
        Dictionary<int, List<WFace>> wFaces = new Dictionary<int, List<WFace>>();
        public Dictionary<int, List<WFace>> Faces { get { return wFaces; } }
        List<WVertex> wVertices = new List<WVertex>();
        public List<WVertex> Vertices { get { return wVertices; } }
    }
}
