// Stand-in for the host program's plug-in SDK (namespace ConnectIO.Plugins), which is not to be
// had here: only what the DAQUino nodes use and what the host's part (example, tests) needs.
using System;

namespace ConnectIO.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public abstract class NodeAttribute : Attribute
    {
        protected NodeAttribute(string value) { Value = value; }
        public string Value { get; }
    }

    public class CategoryAttribute : NodeAttribute
    {
        public CategoryAttribute(string value) : base(value) { }
    }

    public class SubCategoryAttribute : NodeAttribute
    {
        public SubCategoryAttribute(string value) : base(value) { }
    }

    public class NameAttribute : NodeAttribute
    {
        public NameAttribute(string value) : base(value) { }
    }

    public class DocumentationAttribute : NodeAttribute
    {
        public DocumentationAttribute(string value) : base(value) { }
    }
}
