using System.Collections.Generic;
using GLTF.Math;

using Autodesk.Revit.DB;

namespace CyviVex
{
    public class ExportConstants
    {
        public const int LEVEL_OF_DETAIL = 8;
    }

    public class ExportSettings
    {
        public Document Document { get; set; }
        public View3D View3D { get; set; }

        public string SavePath { get; set; }
        public string FileName { get; set; }

        public List<int> ExportCategories = new List<int>();

    }
}
