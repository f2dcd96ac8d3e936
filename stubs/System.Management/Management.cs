// Stand-in for the System.Management assembly (WMI client): only the types and members that
// WmiManagementService and SrvWCF.WGetSerialPorts call. Mono's System.Management throws
// NotImplementedException and there is no WMI here: root\cimv2 Win32_Service is served by
// Providers.cs (services kept in a folder, run by mono-service) and root\WMI MSSerial_PortName
// lists SerialPort.GetPortNames(). Only this machine can be reached.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    public enum ManagementStatus
    {
        NotFound = unchecked((int)0x80041002),
        InvalidNamespace = unchecked((int)0x8004100E),
        InvalidClass = unchecked((int)0x80041010),
        InvalidQuery = unchecked((int)0x80041017),
        InvalidMethod = unchecked((int)0x8004102E),
        LocalCredentials = unchecked((int)0x80041064)
    }

    public class ManagementException : SystemException
    {
        internal ManagementException(ManagementStatus status, string sMessage) : base(sMessage)
        {
            ErrorCode = status;
        }

        public ManagementStatus ErrorCode { get; private set; }
    }

    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class ObjectGetOptions
    {
    }

    public class InvokeMethodOptions
    {
    }

    /// <summary>
    /// A namespace on a machine: "\\server\root\cimv2", or "root\WMI" for this machine.
    /// </summary>
    public class ManagementScope
    {
        private string _sServer = ".";

        public ManagementScope(string sPath) : this(sPath, null)
        {
        }

        public ManagementScope(string sPath, ConnectionOptions options)
        {
            string sNamespace = sPath;
            if (sNamespace.StartsWith(@"\\"))
            {
                int nEnd = sNamespace.IndexOf('\\', 2);
                _sServer = sNamespace.Substring(2, nEnd - 2);
                sNamespace = sNamespace.Substring(nEnd + 1);
            }
            NamespacePath = sNamespace.ToLowerInvariant();
            Options = options ?? new ConnectionOptions();
        }

        internal string NamespacePath { get; private set; }
        public ConnectionOptions Options { get; private set; }
        public bool IsConnected { get; private set; }

        public void Connect()
        {
            string sServer = _sServer.ToLowerInvariant();
            if (sServer != "." && sServer != "localhost" && sServer != "127.0.0.1" && sServer != Environment.MachineName.ToLowerInvariant())
                throw new COMException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)", unchecked((int)0x800706BA));
            if (!string.IsNullOrEmpty(Options.Username))
                throw new ManagementException(ManagementStatus.LocalCredentials, "User credentials cannot be used for local connections");
            // Only root\cimv2 and root\wmi connect in this stub. Real WMI accepts any namespace
            // that exists on the target machine.
            if (NamespacePath != @"root\cimv2" && NamespacePath != @"root\wmi")
                throw new ManagementException(ManagementStatus.InvalidNamespace, "Invalid namespace");
            IsConnected = true;
        }
    }

    /// <summary>
    /// A class path ("Win32_Service") or an instance path ("Win32_Service.Name=\"x\"").
    /// </summary>
    public class ManagementPath
    {
        public ManagementPath(string sPath)
        {
            Path = sPath;
            int nDot = sPath.IndexOf('.');
            ClassName = nDot < 0 ? sPath : sPath.Substring(0, nDot);
            if (nDot < 0)
                return;

            // Key value: quoted, with \" and \\ escaped, or bare.
            string sValue = sPath.Substring(sPath.IndexOf('=') + 1);
            if (!sValue.StartsWith("\"") && !sValue.StartsWith("'"))
            {
                KeyValue = sValue;
                return;
            }
            StringBuilder sb = new StringBuilder();
            for (int i = 1; i < sValue.Length && sValue[i] != sValue[0]; i++)
            {
                if (sValue[i] == '\\' && i + 1 < sValue.Length)
                    i++;
                sb.Append(sValue[i]);
            }
            KeyValue = sb.ToString();
        }

        public string Path { get; private set; }
        public string ClassName { get; private set; }
        internal string KeyValue { get; private set; }
    }

    public class ManagementBaseObject
    {
        internal Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string sPropertyName]
        {
            get
            {
                object value;
                if (!Properties.TryGetValue(sPropertyName, out value))
                    throw new ManagementException(ManagementStatus.NotFound, "Not found");
                return value;
            }
            set
            {
                if (!Properties.ContainsKey(sPropertyName))
                    throw new ManagementException(ManagementStatus.NotFound, "Not found");
                Properties[sPropertyName] = value;
            }
        }
    }

    /// <summary>
    /// A class or instance of root\cimv2 Win32_Service, or a query result.
    /// </summary>
    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> properties)
        {
            Properties = properties;
        }

        /// <summary>
        /// The options argument is dropped in this stub. The real class applies ObjectGetOptions,
        /// such as its timeout and amended qualifiers.
        /// </summary>
        public ManagementObject(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
            Scope = scope;
            Path = path;
        }

        public ManagementScope Scope { get; private set; }
        public ManagementPath Path { get; private set; }

        /// <summary>
        /// Reads the instance; ManagementException NotFound when there is none.
        /// </summary>
        public void Get()
        {
            CheckClass();
            if (Path.KeyValue == null)
                return;
            Dictionary<string, object> properties = Win32ServiceProvider.Read(Path.KeyValue);
            if (properties == null)
                throw new ManagementException(ManagementStatus.NotFound, "Not found");
            Properties = properties;
        }

        public ManagementBaseObject GetMethodParameters(string sMethodName)
        {
            CheckClass();
            ManagementBaseObject inParams = new ManagementBaseObject();
            if (Path.KeyValue == null && sMethodName == "Create")
            {
                foreach (string sName in Win32ServiceProvider.CreateParameters)
                    inParams.Properties[sName] = null;
            }
            return inParams;
        }

        /// <summary>
        /// Create on the class; StartService, StopService or Delete on an instance.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string sMethodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            uint nReturn;
            // Only Create on the class, and StartService, StopService and Delete on an instance,
            // are served here. Real Win32_Service exposes further methods, such as PauseService
            // and ChangeStartMode.
            if (Path.KeyValue == null && sMethodName == "Create")
            {
                CheckClass();
                nReturn = Win32ServiceProvider.Create(inParameters.Properties);
            }
            else if (Path.KeyValue != null && (sMethodName == "StartService" || sMethodName == "StopService" || sMethodName == "Delete"))
            {
                Get();
                nReturn = sMethodName == "StartService" ? Win32ServiceProvider.StartService(Path.KeyValue)
                    : sMethodName == "StopService" ? Win32ServiceProvider.StopService(Path.KeyValue)
                    : Win32ServiceProvider.Delete(Path.KeyValue);
            }
            else
                throw new ManagementException(ManagementStatus.InvalidMethod, "Invalid method");

            ManagementBaseObject outParams = new ManagementBaseObject();
            outParams.Properties["ReturnValue"] = nReturn;
            return outParams;
        }

        private void CheckClass()
        {
            if (!Scope.IsConnected)
                Scope.Connect();
            // Only Win32_Service in root\cimv2 counts as a class here; real WMI serves every class
            // that the namespace defines.
            if (Scope.NamespacePath != @"root\cimv2" || !string.Equals(Path.ClassName, "Win32_Service", StringComparison.OrdinalIgnoreCase))
                throw new ManagementException(ManagementStatus.InvalidClass, "Invalid class");
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(scope, path, options)
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private List<ManagementObject> _lObjects;

        internal ManagementObjectCollection(List<ManagementObject> lObjects)
        {
            _lObjects = lObjects;
        }

        public int Count
        {
            get { return _lObjects.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return _lObjects.GetEnumerator();
        }

        /// <summary>The stand-in holds nothing to release.</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// "SELECT * FROM MSSerial_PortName" in root\WMI.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private ManagementScope _scope;
        private string _sQuery;

        public ManagementObjectSearcher(string sScope, string sQueryString)
        {
            _scope = new ManagementScope(sScope);
            _sQuery = sQueryString;
        }

        /// <summary>The stand-in holds nothing to release.</summary>
        public void Dispose()
        {
        }

        public ManagementObjectCollection Get()
        {
            // Only the literal form "SELECT * FROM class" parses here. Real
            // ManagementObjectSearcher accepts full WQL, with WHERE clauses and property lists.
            Match m = Regex.Match(_sQuery, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!m.Success)
                throw new ManagementException(ManagementStatus.InvalidQuery, "Invalid query");
            _scope.Connect();
            if (_scope.NamespacePath != @"root\wmi" || !string.Equals(m.Groups[1].Value, "MSSerial_PortName", StringComparison.OrdinalIgnoreCase))
                throw new ManagementException(ManagementStatus.InvalidClass, "Invalid class");

            List<ManagementObject> lObjects = new List<ManagementObject>();
            foreach (string sPort in System.IO.Ports.SerialPort.GetPortNames())
            {
                Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                properties["PortName"] = sPort;
                lObjects.Add(new ManagementObject(properties));
            }
            return new ManagementObjectCollection(lObjects);
        }
    }
}
