using System.Net.Http;
using Newtonsoft.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows;
using Serilog;

namespace CyviVex
{
}
