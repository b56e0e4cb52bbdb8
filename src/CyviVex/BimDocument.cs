/*
 * Flattens a Revit element's parameters into a BimDocument holding a string id, a display name and
 * the parameters grouped under their group labels. The element's own parameters are read first and
 * then those of its type element, so an instance value hides a type value of the same name in the
 * same group. Groups that end up with no entries are dropped when the result is built.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviVex
{
    public class BimDocument
    {
        public string wid { get; set; }

        public string wname { get; set; }

        public Dictionary<string, Dictionary<string, string>> wdoc { get; set; }
    }

    public class BimHelper
    {
        public static BimDocument GetBimDocument(Document document, string name, Element element)
        {

            // The list starts empty and nothing adds to it, so every parameter group passes the
            // exclusion checks below.
            List<BuiltInParameterGroup> excluded = new List<BuiltInParameterGroup>();

            // Keyed by the group label from LabelUtils, so two parameter groups that share a label
            // share one entry.
            SortedDictionary<string, Dictionary<string, string>> docs = new SortedDictionary<string, Dictionary<string, string>>();

            var orderedParameters = element.GetOrderedParameters();
            foreach (var param in orderedParameters)
            {
                if (!excluded.Contains(param.Definition.ParameterGroup))
                {
                    var header = LabelUtils.GetLabelFor(param.Definition.ParameterGroup);

                    if (!docs.ContainsKey(header))
                    {
                        docs.Add(header, new Dictionary<string, string>());
                    }

                    // Parameters with no value or a blank display string are skipped, and within
                    // one group the first value seen for a name wins.
                    if (param.HasValue && !string.IsNullOrWhiteSpace(param.AsValueString()) && !docs[header].ContainsKey(param.Definition.Name))
                    {
                        docs[header].Add(param.Definition.Name, param.AsValueString());
                    }
                }
            }

            // When the lookup finds no type element, the type pass is skipped and only instance
            // parameters are kept.
            var elementType = element.Document.GetElement(element.GetTypeId());
            if (elementType != null)
            {
                var typeParameters = elementType.GetOrderedParameters();
                foreach (var param in typeParameters)
                {
                    if (!excluded.Contains(param.Definition.ParameterGroup))
                    {
                        var header = LabelUtils.GetLabelFor(param.Definition.ParameterGroup);
                        if (!docs.ContainsKey(header))
                        {
                            docs.Add(header, new Dictionary<string, string>());
                        }

                        if (param.HasValue && !string.IsNullOrWhiteSpace(param.AsValueString()) && !docs[header].ContainsKey(param.Definition.Name))
                        {
                            docs[header].Add(param.Definition.Name, param.AsValueString());
                        }
                    }
                }
            }

            // For a name of "Wall" and element id 1234, wid is "1234" and wname is "Wall [1234]";
            // groups whose dictionaries stayed empty are filtered out.
            return new BimDocument()
            {
                wid = element.Id.IntegerValue.ToString(),
                wname = string.Format("{0} [{1}]", name, element.Id),
                wdoc = docs.Where((KeyValuePair<string, Dictionary<string, string>> x) => x.Value.Count() > 0).ToDictionary(y => y.Key, y => y.Value)
            };
        }
    }
}
