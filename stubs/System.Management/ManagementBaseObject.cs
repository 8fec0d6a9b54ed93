// Stand-in for WMI's event watcher (System.Management): not the framework's code, and no WMI.
// A WMI object as an event hands it on: its class and its named properties.
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementBaseObject
    {
        internal ManagementBaseObject(string className, Dictionary<string, object> values)
        {
            ClassPath = new ManagementPath(className);
            Properties = new PropertyDataCollection(values);
        }

        public ManagementPath ClassPath { get; private set; }

        public PropertyDataCollection Properties { get; private set; }

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
        }
    }

    public class ManagementPath
    {
        internal ManagementPath(string className)
        {
            ClassName = className;
        }

        public string ClassName { get; private set; }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, object> values;

        internal PropertyDataCollection(Dictionary<string, object> values)
        {
            this.values = values;
        }

        public PropertyData this[string propertyName]
        {
            get { return new PropertyData(values[propertyName]); }
        }
    }

    public class PropertyData
    {
        internal PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }
}
