// A stand-in for WMI (System.Management), used where the OS is not Windows. It holds only the
// members that uc_HDDInfo calls. A query "SELECT * FROM <class>" answers that class's instances,
// in order, from the text file named by the environment variable WMI_DATA: a "[<class>]" line
// starts an instance and "Property=value" lines follow. A value is True or False, a byte array
// written in hex after "0x" (spaces allowed), or else a string. A property that an instance lacks
// is null. With no file there are no instances.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// The namespace is not looked at: WMI_DATA holds the classes of every namespace.
    /// </summary>
    public class ManagementScope
    {
        public ManagementScope(string path)
        {
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            this.QueryString = queryString;
        }

        public string QueryString { get; private set; }
    }

    public class ManagementObjectSearcher
    {
        public ManagementObjectSearcher(string queryString)
        {
            this.Query = new ObjectQuery(queryString);
        }

        public ManagementScope Scope { get; set; }

        public ObjectQuery Query { get; set; }

        public List<ManagementObject> Get()
        {
            Match match = Regex.Match(this.Query.QueryString, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new ArgumentException("Invalid query: " + this.Query.QueryString);
            }

            List<ManagementObject> found = new List<ManagementObject>();
            string dataFile = Environment.GetEnvironmentVariable("WMI_DATA");
            if (string.IsNullOrEmpty(dataFile) || !File.Exists(dataFile))
            {
                return found;
            }

            ManagementObject current = null;
            foreach (string rawLine in File.ReadAllLines(dataFile))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string className = line.Substring(1, line.Length - 2).Trim();
                    current = className.Equals(match.Groups[1].Value, StringComparison.OrdinalIgnoreCase) ? new ManagementObject() : null;
                    if (current != null)
                    {
                        found.Add(current);
                    }
                }
                else if (current != null && line.Contains("="))
                {
                    int equals = line.IndexOf('=');
                    current.Values[line.Substring(0, equals).Trim()] = ParseValue(line.Substring(equals + 1).Trim());
                }
            }

            return found;
        }

        private static object ParseValue(string text)
        {
            bool flag;
            if (bool.TryParse(text, out flag))
            {
                return flag;
            }

            if (!text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return text;
            }

            string hex = Regex.Replace(text.Substring(2), @"\s", "");
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }

            return bytes;
        }
    }

    public class ManagementObject
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get
            {
                object value;
                return this.Values.TryGetValue(propertyName, out value) ? value : null;
            }
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(this); }
        }
    }

    public class PropertyDataCollection
    {
        private readonly ManagementObject owner;

        internal PropertyDataCollection(ManagementObject owner)
        {
            this.owner = owner;
        }

        public PropertyData this[string propertyName]
        {
            get { return new PropertyData(this.owner[propertyName]); }
        }
    }

    public class PropertyData
    {
        internal PropertyData(object value)
        {
            this.Value = value;
        }

        public object Value { get; private set; }
    }
}
