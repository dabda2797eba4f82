// Stand-in for WMI (System.Management), which Mono does not implement: only the members that
// HPHASUtil calls. It answers from the XML repository file named by WMI_REPOSITORY, in which each
// element inside <Namespace Name="root\..."> is one instance of the class that it names, its
// attributes the properties. Without that file it throws, as WMI that cannot be reached does.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace System.Management
{
    public class ManagementScope
    {
        private readonly string path;

        public ManagementScope(string path)
        {
            this.path = path;
        }

        // the instances of a class in this scope's namespace, the path after \\machine\
        internal IEnumerable<XElement> Instances(string className)
        {
            string repository = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            if (repository == null || !File.Exists(repository))
            {
                throw new COMException("The RPC server is unavailable.", unchecked((int)0x800706BA));
            }
            string ns = path.Substring(path.IndexOf('\\', 2) + 1);
            return XDocument.Load(repository).Root.Elements("Namespace")
                .Where(n => string.Equals((string)n.Attribute("Name"), ns, StringComparison.OrdinalIgnoreCase))
                .SelectMany(n => n.Elements())
                .Where(i => string.Equals(i.Name.LocalName, className, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class ObjectQuery
    {
        internal readonly string QueryString;

        public ObjectQuery(string query)
        {
            QueryString = query;
        }
    }

    public class ManagementPath
    {
        internal readonly string Path;

        public ManagementPath(string path)
        {
            Path = path;
        }
    }

    public class ObjectGetOptions
    {
    }

    public class ManagementObjectSearcher
    {
        private readonly ManagementScope scope;
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        // Select * from CLASS
        public ManagementObjectCollection Get()
        {
            string[] words = query.QueryString.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length != 4 || !words[0].Equals("select", StringComparison.OrdinalIgnoreCase) || words[1] != "*"
                || !words[2].Equals("from", StringComparison.OrdinalIgnoreCase))
            {
                throw new COMException("Invalid query", unchecked((int)0x80041017));
            }
            return new ManagementObjectCollection(scope.Instances(words[3]).Select(i => new ManagementObject(i)).ToList());
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        private XElement instance;
        private readonly ManagementScope scope;
        private readonly ManagementPath path;

        internal ManagementObject(XElement instance)
        {
            this.instance = instance;
        }

        public ManagementObject(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
            this.scope = scope;
            this.path = path;
        }

        // a property not in the repository reads as null
        public object this[string propertyName]
        {
            get
            {
                if (instance == null)
                {
                    // CLASS=@: the one instance of a singleton class
                    string className = path.Path.Substring(0, path.Path.IndexOf('='));
                    instance = scope.Instances(className).FirstOrDefault();
                    if (instance == null)
                    {
                        throw new COMException("Not found", unchecked((int)0x80041002));
                    }
                }
                return (string)instance.Attribute(propertyName);
            }
        }
    }
}
