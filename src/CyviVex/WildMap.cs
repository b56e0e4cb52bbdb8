using System.Net.Http;
using Newtonsoft.Json;
using Autodesk.Revit.DB;
using System.Windows;

namespace CyviVex
{
    class ViewMapping
    {
        public ElementId viewid { get; set; }
        public string spaceid { get; set; }
        public string name { get; set; }
        public string project { get; set; }
    }

    class WildMap
    {
        public ElementId Id { get; set; }
        public string ViewName { get; set; }
        public string TeamId { get; set; }
        public string ProjectId { get; set; }
        public string SpaceId { get; set; }
        public string CreatedAt { get; set; }
        public string UpdatedAt { get; set; }
        public bool Active { get; set; }
    }
}
