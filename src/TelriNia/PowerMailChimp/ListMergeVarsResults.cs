/*
 * Describes one merge field of a list: its tag, name, type text, choices, default value, display
 * order and size, with flags for whether it is required, shown and public.
 */
using System.Collections.Generic;

namespace TelriNia.PowerMailChimp
{
    public sealed class ListMergeVarsResults
    {
        /// <summary>
        /// Copies each argument into the matching property: isPublic goes to IsPublic, req to Req
        /// and field_type to Field_Type.
        /// </summary>
        public ListMergeVarsResults(List<string> choices, string defaultValue, string field_type, bool isPublic,string name, int order, bool req, bool show, int size, string tag)
        {
            Choices = choices;
            DefaultValue = defaultValue;
            Field_Type = field_type;
            IsPublic = isPublic;
            Name = name;
            Order = order;
            Req = req;
            Show = show;
            Size = size;
            Tag = tag;
        }

        /// <summary>
        /// Leaves Choices and every string null, the numbers zero and the flags false until they
        /// are assigned.
        /// </summary>
        public ListMergeVarsResults()
        {

        }
        public List<string> Choices { get; set; }
        public string DefaultValue { get; set; }
        public string Field_Type { get; set; }
        public bool IsPublic { get; set; }
        public string Name { get; set; }
        public int Order { get; set; }
        public bool Req { get; set; }
        public bool Show { get; set; }
        public int Size { get; set; }
        public string Tag { get; set; }
    }
}
