// Stand-in for System.DirectoryServices.PropertyCollection, used on systems other than Windows:
// an entry's properties in the in-process directory, by name, case-insensitively.
using System.Collections.Generic;

namespace System.DirectoryServices
{
    public class PropertyCollection
    {
        private readonly Dictionary<string, PropertyValueCollection> values = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                PropertyValueCollection value;
                if (!values.TryGetValue(propertyName, out value))
                    values.Add(propertyName, value = new PropertyValueCollection());
                return value;
            }
        }

        internal PropertyCollection Copy()
        {
            var copy = new PropertyCollection();
            foreach (var pair in values)
                copy[pair.Key].Value = pair.Value.Value;
            return copy;
        }
    }
}
