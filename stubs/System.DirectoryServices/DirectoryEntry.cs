// Stand-in for System.DirectoryServices.DirectoryEntry, used on systems other than Windows: an
// in-process ADAM directory (LDAP://) and IIS metabase (IIS://) that start empty, with only the
// members that Provisioning.Library calls.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace System.DirectoryServices
{
    public class DirectoryEntry
    {
        internal class Node
        {
            internal string SchemaClassName;
            internal PropertyCollection Properties = new PropertyCollection();
            internal Dictionary<string, Node> Children = new Dictionary<string, Node>(StringComparer.OrdinalIgnoreCase);
        }

        private const long ADS_OPTION_PASSWORD_METHOD = 7;
        private const int ADS_PASSWORD_ENCODE_CLEAR = 1;

        /// <summary>
        /// Every entry shares this static store, which lives only as long as the process and starts
        /// empty, whereas the real class reads and writes a directory server.
        /// </summary>
        private static readonly Dictionary<string, Node> servers = new Dictionary<string, Node>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<long, object> options = new Dictionary<long, object>();
        private readonly string server;
        private readonly string[] names;
        private Node newNode;

        public DirectoryEntry(string path)
        {
            int separator = path.IndexOf("://", StringComparison.Ordinal);
            string provider = separator < 0 ? "" : path.Substring(0, separator).ToUpperInvariant();
            // An unknown provider throws here in the constructor, whereas the real class binds
            // lazily and reports such a path only when the entry is first used.
            if (provider != "IIS" && provider != "LDAP")
                throw new COMException("Unknown error (0x80005000)", unchecked((int)0x80005000));
            IsIIS = provider == "IIS";
            string rest = path.Substring(separator + 3);
            int slash = rest.IndexOf('/');
            server = provider + "://" + (slash < 0 ? rest : rest.Substring(0, slash));
            var parts = (slash < 0 ? "" : rest.Substring(slash + 1)).Split(IsIIS ? '/' : ',').Select(name => name.Trim()).Where(name => name.Length > 0);
            names = (IsIIS ? parts : parts.Reverse()).ToArray();
        }

        internal DirectoryEntry(string path, Node newNode)
            : this(path)
        {
            this.newNode = newNode;
        }

        public DirectoryEntries Children
        {
            get { return new DirectoryEntries(this, Bind()); }
        }

        public PropertyCollection Properties
        {
            get { return (newNode ?? Bind()).Properties; }
        }

        public string SchemaClassName
        {
            get { return (newNode ?? Bind()).SchemaClassName; }
        }

        internal bool IsIIS { get; private set; }

        internal string Name
        {
            get { return names.LastOrDefault(); }
        }

        public void CommitChanges()
        {
            if (newNode == null)
                return;
            var parent = Find(names.Take(names.Length - 1));
            if (parent.Children.ContainsKey(Name))
                throw new COMException("The object already exists.", unchecked((int)0x80071392));
            parent.Children.Add(Name, newNode);
            newNode = null;
        }

        public object Invoke(string methodName, params object[] args)
        {
            var node = Bind();
            switch (methodName)
            {
                case "SetOption":
                    options[Convert.ToInt64(args[0])] = args[1];
                    return null;
                case "SetPassword":
                    object method;
                    if (!options.TryGetValue(ADS_OPTION_PASSWORD_METHOD, out method) || Convert.ToInt32(method) != ADS_PASSWORD_ENCODE_CLEAR)
                        throw new COMException("The server is unwilling to process the request.", unchecked((int)0x80072035));
                    node.Properties["userPassword"].Value = args[0];
                    return null;
                case "IsMember":
                    var memberDN = MemberDN(args[0]);
                    return node.Properties["member"].Cast<string>().Any(member => string.Equals(member, memberDN, StringComparison.OrdinalIgnoreCase));
                case "Add":
                    node.Properties["member"].Add(MemberDN(args[0]));
                    return null;
                case "AppCreate":
                    node.Properties["AppRoot"].Value = "/LM/" + string.Join("/", names);
                    node.Properties["AppIsolated"].Value = (bool)args[0] ? 0 : 1;
                    return null;
                default:
                    // Only these five method names are handled and any other throws, whereas the
                    // real Invoke passes the call on to the directory object.
                    throw new COMException("Unknown name.", unchecked((int)0x80020006));
            }
        }

        // IIS names are joined root first; an LDAP DN is leaf first.
        internal string ChildPath(string name)
        {
            var childNames = names.Concat(new[] { name });
            return server + "/" + (IsIIS ? string.Join("/", childNames) : string.Join(",", childNames.Reverse()));
        }

        internal static COMException NoSuchObject()
        {
            return new COMException("There is no such object on the server.", unchecked((int)0x80072030));
        }

        private Node Bind()
        {
            if (newNode != null)
                throw NoSuchObject();
            return Find(names);
        }

        private Node Find(IEnumerable<string> path)
        {
            Node node;
            if (!servers.TryGetValue(server, out node))
                servers.Add(server, node = new Node());
            foreach (var name in path)
            {
                if (!node.Children.TryGetValue(name, out node))
                    throw NoSuchObject();
            }
            return node;
        }

        // The DN of a member given as a DN or as an LDAP path with or without a server.
        private static string MemberDN(object member)
        {
            var dn = ((string)member).Substring(((string)member).LastIndexOf('/') + 1);
            return string.Join(",", dn.Split(',').Select(name => name.Trim()));
        }
    }
}
