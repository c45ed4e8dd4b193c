// Stand-in for System.DirectoryServices.DirectoryEntries, used on systems other than Windows:
// the children of an entry in the in-process directory.
namespace System.DirectoryServices
{
    public class DirectoryEntries
    {
        private readonly DirectoryEntry parent;
        private readonly DirectoryEntry.Node parentNode;

        internal DirectoryEntries(DirectoryEntry parent, DirectoryEntry.Node parentNode)
        {
            this.parent = parent;
            this.parentNode = parentNode;
        }

        // A new IIS entry starts with its parent's values, as the metabase inherits them.
        public DirectoryEntry Add(string name, string schemaClassName)
        {
            var node = new DirectoryEntry.Node { SchemaClassName = schemaClassName };
            if (parent.IsIIS)
                node.Properties = parentNode.Properties.Copy();
            return new DirectoryEntry(parent.ChildPath(name), node);
        }

        public DirectoryEntry Find(string name, string schemaClassName)
        {
            DirectoryEntry.Node node;
            if (!parentNode.Children.TryGetValue(name, out node) || !string.Equals(node.SchemaClassName, schemaClassName, StringComparison.OrdinalIgnoreCase))
                throw DirectoryEntry.NoSuchObject();
            return new DirectoryEntry(parent.ChildPath(name));
        }

        public void Remove(DirectoryEntry entry)
        {
            if (!parentNode.Children.Remove(entry.Name))
                throw DirectoryEntry.NoSuchObject();
        }
    }
}
