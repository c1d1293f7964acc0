// Stand-in for WMI and the g-sensor: only the calls GetDeviceMode makes. The usage mode is the
// number in the file named by GALVIVIA_GSENSOR; no file means no sensor.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        internal ManagementException(string message) : base(message)
        {
        }
    }

    public class ObjectGetOptions
    {
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!properties.TryGetValue(propertyName, out value))
                {
                    throw new ManagementException("Not found");
                }
                return value;
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly string scopeString;
        private readonly string className;

        /// <summary>
        /// options is ignored, and so is the key after the dot in pathString; only the class name
        /// before it is kept.
        /// </summary>
        public ManagementObject(string scopeString, string pathString, ObjectGetOptions options)
            : base(new Dictionary<string, object>())
        {
            this.scopeString = scopeString;
            int dot = pathString.IndexOf('.');
            className = dot < 0 ? pathString : pathString.Substring(0, dot);
        }

        /// <summary>
        /// inParameters and options are ignored here, while System.Management passes them to the
        /// WMI method; the result holds only the Data property, parsed from the file.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            GSensor.CheckNamespace(scopeString);
            if (!string.Equals(className, "EVRITRA_GSENSOR_DATA", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Invalid class");
            }
            if (!string.Equals(methodName, "GetUsageMode", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Method not found");
            }
            string text = GSensor.Read();
            if (text == null)
            {
                throw new ManagementException("Not found");
            }
            Dictionary<string, object> outParams = new Dictionary<string, object>();
            outParams["Data"] = int.Parse(text.Trim());
            return new ManagementBaseObject(outParams);
        }
    }

    internal static class GSensor
    {
        // WMI names are not case-sensitive.
        internal static void CheckNamespace(string path)
        {
            if (!string.Equals(path, "root\\WMI", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Invalid namespace");
            }
        }

        // The file's content, or null when the variable is unset or the file is missing.
        internal static string Read()
        {
            string path = Environment.GetEnvironmentVariable("GALVIVIA_GSENSOR");
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            try
            {
                return File.ReadAllText(path);
            }
            catch (IOException)
            {
                return null;
            }
        }
    }
}
