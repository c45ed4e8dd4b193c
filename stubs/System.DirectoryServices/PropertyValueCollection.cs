// Stand-in for System.DirectoryServices.PropertyValueCollection, used on systems other than
// Windows: the values of one property in the in-process directory.
using System.Collections;

namespace System.DirectoryServices
{
    public class PropertyValueCollection : CollectionBase
    {
        public object this[int index]
        {
            get { return List[index]; }
            set { List[index] = value; }
        }

        // Null, the one value, or an array of them; setting null clears, an array sets its items.
        public object Value
        {
            get { return Count == 0 ? null : Count == 1 ? List[0] : InnerList.ToArray(); }
            set
            {
                Clear();
                if (value is Array)
                    InnerList.AddRange((Array)value);
                else if (value != null)
                    List.Add(value);
            }
        }

        public int Add(object value)
        {
            return List.Add(value);
        }
    }
}
