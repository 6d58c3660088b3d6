// Stands in for the WMI client classes of System.Management that ComPortInfo calls
// (ConnectionOptions, ManagementScope, ManagementObjectSearcher and the rest), whose Mono build
// throws NotImplementedException. This machine has no device inventory service: this machine
// can be connected to, and a query finds no objects.
using System;
using System.Collections.Generic;

namespace System.Management
{
    public enum ImpersonationLevel
    {
        Default,
        Impersonate
    }

    public enum AuthenticationLevel
    {
        Default
    }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
        public AuthenticationLevel Authentication { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }

    public class ManagementScope
    {
        public ManagementPath Path { get; set; }
        public ConnectionOptions Options { get; set; }
        internal bool IsConnected { get; private set; }

        /// <summary>
        /// Only this machine (\\name\..., \\.\... or \\localhost\...) can be reached; any other
        /// server fails as an unreachable one does.
        /// </summary>
        public void Connect()
        {
            string path = Path == null ? "" : Path.Path;
            string server = path.StartsWith(@"\\") ? path.Substring(2).Split('\\')[0] : ".";
            if (server != "." && !server.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                && !server.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("The RPC server is unavailable: " + server);
            IsConnected = true;
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; private set; }
    }

    public class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return properties.TryGetValue(propertyName, out object value) ? value : null; }
            set { properties[propertyName] = value; }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>The objects that a query found.</summary>
    public class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
    {
        private readonly List<ManagementObject> objects = new List<ManagementObject>();

        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ManagementScope scope;
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        /// <summary>
        /// Runs the query on the scope, connecting it first if needed. This machine keeps no device
        /// inventory, so no object matches.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            if (!scope.IsConnected)
                scope.Connect();
            return new ManagementObjectCollection();
        }

        public void Dispose()
        {
        }
    }
}
