// Stand-in for WMI (System.Management): the types and members that MivoVik's WmiAccess calls,
// answered from this machine by Provider.cs. Not the framework's assembly.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace System.Management
{
    public enum CimType
    {
        None = 0, SInt16 = 2, SInt32 = 3, Real32 = 4, Real64 = 5, String = 8, Boolean = 11, Object = 13,
        UInt16 = 18, UInt32 = 19, SInt64 = 20, UInt64 = 21, DateTime = 101
    }

    public class ObjectGetOptions { }

    public class InvokeMethodOptions { }

    public class ConnectionOptions
    {
        public string Authority { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementPath
    {
        public ManagementPath() { }

        public ManagementPath(string path)
        {
            RelativePath = path;
        }

        public string Server { get; set; }
        public string NamespacePath { get; set; }

        /// <summary>Class, or Class.Key='value' for one object.</summary>
        public string RelativePath { get; set; }

        public string ClassName
        {
            get { return Provider.SplitKey(RelativePath, out _, out _); }
        }
    }

    public class ManagementScope
    {
        public ManagementScope(string path) : this(new ManagementPath { NamespacePath = path }, null) { }

        /// <summary>
        /// The ConnectionOptions are ignored here, so their user name, password and authority have
        /// no effect, whereas System.Management uses them when it connects.
        /// </summary>
        public ManagementScope(ManagementPath path, ConnectionOptions options)
        {
            Path = path;
        }

        public ManagementPath Path { get; private set; }
        public bool IsConnected { get; private set; }

        /// <summary>Lower-case namespace, the key of what the stand-in keeps.</summary>
        internal string Namespace
        {
            get { return (Path.NamespacePath ?? string.Empty).ToLowerInvariant(); }
        }

        public void Connect()
        {
            // Only this machine is accepted, so any remote server fails with the RPC error, while
            // System.Management can connect to remote machines.
            if (!Provider.IsThisMachine(Path.Server))
                throw new COMException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)", unchecked((int)0x800706BA));
            // This stub throws COMException for WMI codes such as this one, whereas
            // System.Management raises ManagementException for WMI codes and uses COMException
            // only for other errors such as the RPC failure above.
            if (!Provider.IsNamespace(Namespace))
                throw new COMException("Invalid namespace", unchecked((int)0x8004100E));
            IsConnected = true;
        }

        internal void EnsureConnected()
        {
            if (!IsConnected) Connect();
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; set; }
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

        public ManagementObjectCollection Get()
        {
            scope.EnsureConnected();
            return new ManagementObjectCollection(Provider.Query(scope, query.QueryString));
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public int Count
        {
            get { return objects.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class PropertyData
    {
        private readonly CimType declared;

        internal PropertyData(string name, object value, CimType type)
        {
            Name = name;
            Value = value;
            declared = type;
        }

        public string Name { get; private set; }
        public object Value { get; set; }

        public bool IsArray
        {
            get { return Value is Array; }
        }

        /// <summary>The declared type, else the type of the value.</summary>
        public CimType Type
        {
            get
            {
                if (declared != CimType.None) return declared;
                object v = Value is Array a && a.Length > 0 ? a.GetValue(0) : Value;
                if (v is string || Value is string[]) return CimType.String;
                if (v is bool) return CimType.Boolean;
                if (v is ushort) return CimType.UInt16;
                if (v is uint) return CimType.UInt32;
                if (v is ulong) return CimType.UInt64;
                if (v is int) return CimType.SInt32;
                if (v is long) return CimType.SInt64;
                return v == null ? CimType.None : CimType.Object;
            }
        }
    }

    /// <summary>Property bag: a property read or set that is not there yet is added, empty.</summary>
    public class PropertyDataCollection : IEnumerable
    {
        private readonly List<PropertyData> properties = new List<PropertyData>();

        public PropertyData this[string name]
        {
            get
            {
                PropertyData found = Find(name);
                // An unknown property name is added with a null value, whereas System.Management
                // throws ManagementException (Not found) when it reads a property the object
                // lacks.
                if (found == null) properties.Add(found = new PropertyData(name, null, CimType.None));
                return found;
            }
        }

        internal PropertyData Find(string name)
        {
            return properties.Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        internal void Add(string name, object value, CimType type = CimType.None)
        {
            properties.Add(new PropertyData(name, value, type));
        }

        public IEnumerator GetEnumerator()
        {
            return properties.GetEnumerator();
        }
    }

    public class ManagementBaseObject
    {
        internal ManagementBaseObject() { }

        public PropertyDataCollection Properties { get; } = new PropertyDataCollection();

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
            set { Properties[propertyName].Value = value; }
        }

        public object GetPropertyValue(string propertyName)
        {
            return this[propertyName];
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject() { }

        public ManagementObject(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
            Scope = scope;
            Path = path;
        }

        public ManagementScope Scope { get; internal set; }
        public ManagementPath Path { get; internal set; }

        /// <summary>The object the stand-in keeps, where this one is a query's copy of it.</summary>
        internal ManagementObject Source { get; set; }

        internal string ClassName
        {
            get { return Path.ClassName; }
        }

        /// <summary>
        /// Returns an empty object for any method name, whereas System.Management returns an object
        /// that already holds the method's declared in-parameters.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            Scope.EnsureConnected();
            return Provider.Invoke(this, methodName, inParameters ?? new ManagementBaseObject());
        }

        /// <summary>Passes the arguments in the method's parameter order and returns ReturnValue.</summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            ManagementBaseObject inParameters = new ManagementBaseObject();
            string[] names = Provider.ParameterNames(methodName);
            for (int i = 0; i < args.Length && i < names.Length; i++) inParameters[names[i]] = args[i];
            // Out-parameters are not copied back into args, whereas System.Management writes them
            // into that array after the call.
            return InvokeMethod(methodName, inParameters, null)["ReturnValue"];
        }

        public void Delete()
        {
            Scope.EnsureConnected();
            Provider.Delete(Source ?? this);
        }

        /// <summary>Stores the object, as its provider would.</summary>
        public void Put()
        {
            // Returns nothing here, whereas System.Management's Put returns the ManagementPath of
            // the stored object.
            Scope.EnsureConnected();
            Provider.Put(this);
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(scope, path, options) { }

        public ManagementObject CreateInstance()
        {
            Scope.EnsureConnected();
            return new ManagementObject(Scope, new ManagementPath(ClassName), null);
        }

        public ManagementObjectCollection GetInstances()
        {
            Scope.EnsureConnected();
            return new ManagementObjectCollection(Provider.Instances(Scope, ClassName, new List<string>()));
        }
    }
}
