// Stand-in for System.Management (WMI): answers "Select * from <class>" from the data file that
// the WMI_DATA_FILE environment variable names. The file has one "[<class>]" line per object,
// followed by its "Name=Value" lines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    /// <summary>
    /// A WMI namespace path; every namespace reads the same data file.
    /// </summary>
    public class ManagementScope
    {
        public ManagementScope(string path)
        {
        }
    }

    /// <summary>
    /// A WQL query of the form "Select * from &lt;class&gt;".
    /// </summary>
    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; private set; }
    }

    /// <summary>
    /// Runs a query against the data file.
    /// </summary>
    public class ManagementObjectSearcher
    {
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(string queryString) : this(null, new ObjectQuery(queryString))
        {
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.query = query;
        }

        /// <summary>
        /// The objects of the queried class, in file order.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            string[] words = query.QueryString.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length != 4 || words[1] != "*" || string.Compare(words[2], "from", true) != 0)
            {
                throw new ArgumentException("Only \"Select * from <class>\" is answered: " + query.QueryString);
            }
            string file = Environment.GetEnvironmentVariable("WMI_DATA_FILE");
            List<ManagementObject> found = new List<ManagementObject>();
            ManagementObject current = null;
            foreach (string raw in (string.IsNullOrEmpty(file) || !File.Exists(file)) ? new string[0] : File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = null;
                    if (string.Compare(line.Substring(1, line.Length - 2), words[3], true) == 0)
                    {
                        current = new ManagementObject();
                        found.Add(current);
                    }
                }
                else if (current != null && line.Contains("="))
                {
                    int equals = line.IndexOf('=');
                    current.Properties.Add(new PropertyData(line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim()));
                }
            }
            return new ManagementObjectCollection(found);
        }
    }

    /// <summary>
    /// The objects a query found.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator<ManagementBaseObject> GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// One WMI object and its properties.
    /// </summary>
    public class ManagementBaseObject
    {
        public ManagementBaseObject()
        {
            Properties = new PropertyDataCollection();
        }

        public PropertyDataCollection Properties { get; private set; }

        /// <summary>
        /// The value of a property, null when the object has none of that name.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                PropertyData property = Properties[propertyName];
                return (property == null) ? null : property.Value;
            }
        }
    }

    /// <summary>
    /// An object a query found.
    /// </summary>
    public class ManagementObject : ManagementBaseObject
    {
    }

    /// <summary>
    /// The properties of one object.
    /// </summary>
    public class PropertyDataCollection
    {
        private readonly List<PropertyData> properties = new List<PropertyData>();

        public PropertyData this[string propertyName]
        {
            get { return properties.Find(p => string.Compare(p.Name, propertyName, true) == 0); }
        }

        internal void Add(PropertyData property)
        {
            properties.Add(property);
        }
    }

    /// <summary>
    /// One property: its name and value.
    /// </summary>
    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }
    }
}
