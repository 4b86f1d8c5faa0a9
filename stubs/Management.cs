// Stand-in for System.Management (WMI): each machine of the network file named by LSR_NETWORK
// serves its WMI classes, their instances, and the TS licensing provider's GenerateReport and
// FetchReportEntries.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Stubs;

namespace System.Management
{
	public enum ImpersonationLevel { Impersonate }

	public enum AuthenticationLevel { Packet }

	public enum ManagementStatus { NotFound, InvalidClass, InvalidQuery, InvalidMethod }

	public class ManagementException : Exception
	{
		internal ManagementException(ManagementStatus errorCode, string message) : base(message)
		{
			ErrorCode = errorCode;
		}

		public ManagementStatus ErrorCode { get; }
	}

	public class ConnectionOptions
	{
		public ImpersonationLevel Impersonation { get; set; }
		public bool EnablePrivileges { get; set; }
		public AuthenticationLevel Authentication { get; set; }
	}

	public class ManagementPath
	{
		public string Server { get; set; }
		public string NamespacePath { get; set; }
		public string RelativePath { get; set; }

		// The classes of the machine named by Server.
		internal Dictionary<string, List<ManagementObject>> Machine()
		{
			if (Server == null || !Network.Current.Machines.TryGetValue(Server, out Dictionary<string, List<ManagementObject>> classes))
				throw new COMException("The RPC server is unavailable.");
			return classes;
		}
	}

	public class ManagementScope
	{
		internal readonly ManagementPath Path;

		/// <summary>
		/// The options are ignored here, whereas System.Management uses them for the connection's
		/// impersonation and authentication.
		/// </summary>
		public ManagementScope(ManagementPath path, ConnectionOptions options)
		{
			Path = path;
		}

		public void Connect()
		{
			Path.Machine();
		}
	}

	public class ObjectQuery
	{
		public ObjectQuery(string queryString)
		{
			QueryString = queryString;
		}

		public string QueryString { get; }
	}

	public class InvokeMethodOptions { }

	public class ManagementBaseObject
	{
		internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		public object this[string propertyName]
		{
			get
			{
				if (!Values.TryGetValue(propertyName, out object value))
					throw new ManagementException(ManagementStatus.NotFound, "Not found");
				return value;
			}
			set { Values[propertyName] = value; }
		}

		public PropertyDataCollection Properties
		{
			get { return new PropertyDataCollection(this); }
		}
	}

	public class PropertyDataCollection
	{
		readonly ManagementBaseObject owner;

		internal PropertyDataCollection(ManagementBaseObject owner)
		{
			this.owner = owner;
		}

		public PropertyData this[string propertyName]
		{
			get { return new PropertyData { Value = owner[propertyName] }; }
		}
	}

	public class PropertyData
	{
		public object Value { get; internal set; }
	}

	public class ManagementObject : ManagementBaseObject
	{
		// The classes of the machine that holds this object, and the name of its class.
		internal Dictionary<string, List<ManagementObject>> Machine;
		internal string ClassName;

		/// <summary>
		/// Returns an empty object whatever the method name, so any parameter can be set on it; WMI
		/// instead returns the method's declared input parameters.
		/// </summary>
		public ManagementBaseObject GetMethodParameters(string methodName)
		{
			return new ManagementBaseObject();
		}

		/// <summary>
		/// Only two methods are served: GenerateReport called on the Win32_TSLicenseReport class
		/// and FetchReportEntries called on one of its instances. Options are ignored, and the
		/// entries are the machine's Win32_TSLicenseReportEntry instances whichever report is
		/// asked.
		/// </summary>
		public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
		{
			if (!ClassName.Equals("Win32_TSLicenseReport", StringComparison.OrdinalIgnoreCase))
				throw new ManagementException(ManagementStatus.InvalidMethod, "Invalid method");
			ManagementBaseObject outParameters = new ManagementBaseObject();
			List<ManagementObject> entries = Machine.GetValueOrDefault("Win32_TSLicenseReportEntry") ?? new List<ManagementObject>();

			if (methodName == "GenerateReport" && this is ManagementClass)
			{
				ManagementObject report = new ManagementObject { Machine = Machine, ClassName = ClassName };
				report["FileName"] = "TSLicenseReport_" + Guid.NewGuid().ToString("N") + ".xml";
				report["ScopeType"] = inParameters["ScopeType"];
				report["ScopeValue"] = inParameters["ScopeValue"];
				report["LicenseUsageCount"] = (UInt32)entries.Count;
				Machine[ClassName].Add(report);
				outParameters["FileName"] = report["FileName"];
				return outParameters;
			}
			if (methodName == "FetchReportEntries" && !(this is ManagementClass))
			{
				int start = Math.Min(Convert.ToInt32(inParameters["StartIndex"]), entries.Count);
				int count = Convert.ToInt32(inParameters["Count"]);
				// A Count of 0 asks for all the rest.
				if (count == 0 || count > entries.Count - start)
					count = entries.Count - start;
				outParameters["ReportEntries"] = entries.GetRange(start, count).ToArray<ManagementBaseObject>();
				outParameters["Count"] = (UInt32)count;
				return outParameters;
			}
			throw new ManagementException(ManagementStatus.InvalidMethod, "Invalid method");
		}
	}

	public class ManagementClass : ManagementObject
	{
		// Binds path.RelativePath on path.Server.
		public ManagementClass(ManagementPath path)
		{
			Machine = path.Machine();
			ClassName = path.RelativePath;
			Get();
		}

		// Binds the class again: it must still be on its machine.
		public void Get()
		{
			if (!Machine.ContainsKey(ClassName))
				throw new ManagementException(ManagementStatus.NotFound, "Not found");
		}
	}

	public class ManagementObjectSearcher
	{
		// SELECT * FROM Class [WHERE Property = value [OR Property = value]...], where a value is a
		// number or a '...' string in which \' stands for a quote.
		const string Condition = @"(?<property>\w+)\s*=\s*(?<value>\d+|'(?:\\'|[^'])*')";
		static readonly Regex Select = new Regex(@"^\s*SELECT\s+\*\s+FROM\s+(?<class>\w+)(?:\s+WHERE\s+" + Condition + @"(?:\s+OR\s+" + Condition + @")*)?\s*$", RegexOptions.IgnoreCase);

		readonly ManagementScope scope;
		readonly ObjectQuery query;

		public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
		{
			this.scope = scope;
			this.query = query;
		}

		public List<ManagementObject> Get()
		{
			// A query not in the form above throws InvalidQuery here, although WQL also accepts
			// AND, other operators and property lists.
			Match select = Select.Match(query.QueryString);
			if (!select.Success)
				throw new ManagementException(ManagementStatus.InvalidQuery, "Invalid query");
			if (!scope.Path.Machine().TryGetValue(select.Groups["class"].Value, out List<ManagementObject> instances))
				throw new ManagementException(ManagementStatus.InvalidClass, "Invalid class");

			CaptureCollection properties = select.Groups["property"].Captures;
			List<string> values = select.Groups["value"].Captures.Select(v => v.Value.StartsWith('\'') ? v.Value[1..^1].Replace("\\'", "'") : v.Value).ToList();
			// Values are compared as text, ignoring case.
			return instances.FindAll(instance => properties.Count == 0 || Enumerable.Range(0, properties.Count).Any(i =>
				instance.Values.TryGetValue(properties[i].Value, out object value) && values[i].Equals(value?.ToString(), StringComparison.OrdinalIgnoreCase)));
		}
	}
}
