// Stand-in for WMI (System.Management) on machines that lack it. It is not the real library:
// it keeps the instances of each class in a JSON repository file and carries out the methods of
// Win32_NetworkAdapterConfiguration that ChangeIP calls on them. The file's path comes from the
// environment variable WMI_REPOSITORY, else it is repository.json beside the running program.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace System.Management
{
	/// <summary>
	/// an error reported by WMI, such as an instance that is not there
	/// </summary>
	public class ManagementException : Exception
	{
		public ManagementException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// options of a method call; the stand-in takes none
	/// </summary>
	public class InvokeMethodOptions
	{
	}

	/// <summary>
	/// named properties: an instance, or the parameters of a method
	/// </summary>
	public class ManagementBaseObject
	{
		private Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		public object this[string propertyName]
		{
			get
			{
				object value = null;
				properties.TryGetValue(propertyName, out value);
				return value;
			}
			set { properties[propertyName] = value; }
		}
	}

	/// <summary>
	/// one instance, bound by a path such as "Win32_NetworkAdapterConfiguration.Index=1"
	/// </summary>
	public class ManagementObject : ManagementBaseObject
	{
		private string className;
		private string keyName;
		private string keyValue;

		public ManagementObject(string path)
		{
			Match m = Regex.Match(path, "^(\\w+)\\.(\\w+)=\"?([^\"]*)\"?$");
			className = m.Groups[1].Value;
			keyName   = m.Groups[2].Value;
			keyValue  = m.Groups[3].Value;
		}

		internal ManagementObject(JsonObject instance)
		{
			load(instance);
		}

		/// <summary>
		/// loads the instance's properties from the repository
		/// </summary>
		public void Get()
		{
			load(find(Repository.Load()));
		}

		public ManagementBaseObject GetMethodParameters(string methodName)
		{
			return new ManagementBaseObject();
		}

		/// <summary>
		/// carries the method out on the stored instance. the properties this object holds stay
		/// as they are until the next Get().
		/// </summary>
		public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
		{
			JsonObject repository = Repository.Load();
			ManagementBaseObject outParameters = new ManagementBaseObject();
			outParameters["ReturnValue"] = invoke(find(repository), methodName, inParameters);
			Repository.Save(repository);
			return outParameters;
		}

		private JsonObject find(JsonObject repository)
		{
			JsonObject instance = Repository.Select(repository, className, keyName, keyValue).FirstOrDefault();
			if (instance == null)
				throw new ManagementException("Not found");
			return instance;
		}

		private void load(JsonObject instance)
		{
			foreach (KeyValuePair<string, JsonNode> property in instance)
				this[property.Key] = Repository.ToValue(property.Value);
		}

		/// <summary>
		/// the methods of Win32_NetworkAdapterConfiguration. a refused call stores nothing.
		/// </summary>
		private int invoke(JsonObject instance, string methodName, ManagementBaseObject inParameters)
		{
			switch (methodName)
			{
				case "EnableStatic":
					string[] addresses = (string[])inParameters["IPAddress"];
					string[] masks     = (string[])inParameters["SubnetMask"];
					if (!isAddressList(addresses))
						return 70;
					if (!isAddressList(masks) || masks.Length != addresses.Length)
						return 66;
					instance["IPAddress"]   = JsonSerializer.SerializeToNode(addresses);
					instance["IPSubnet"]    = JsonSerializer.SerializeToNode(masks);
					instance["DHCPEnabled"] = false;
					return 0;
				case "SetGateways":
					string[] gateways = (string[])inParameters["DefaultIPGateway"];
					if (!isAddressList(gateways))
						return 71;
					instance["DefaultIPGateway"]  = JsonSerializer.SerializeToNode(gateways);
					instance["GatewayCostMetric"] = JsonSerializer.SerializeToNode(inParameters["GatewayCostMetric"]);
					return 0;
				case "SetDNSServerSearchOrder":
					// no list hands the search order back, and clears the stored one
					string[] servers = (string[])inParameters["DNSServerSearchOrder"];
					if (servers != null && !isAddressList(servers))
						return 70;
					instance["DNSServerSearchOrder"] = JsonSerializer.SerializeToNode(servers);
					return 0;
				case "EnableDHCP":
					instance["DHCPEnabled"] = true;
					return 0;
				default:
					throw new ManagementException("Method not found: " + methodName);
			}
		}

		/// <summary>
		/// a list of one or more IPv4 addresses, each in dotted form
		/// </summary>
		private static bool isAddressList(string[] list)
		{
			return list != null && list.Length > 0 && list.All(s => 
				IPAddress.TryParse(s, out IPAddress address) && address.AddressFamily == AddressFamily.InterNetwork && address.ToString() == s);
		}
	}

	/// <summary>
	/// runs a WQL query of the form "select ... from CLASS [where PROPERTY=VALUE]"
	/// </summary>
	public class ManagementObjectSearcher
	{
		private string query;

		public ManagementObjectSearcher(string queryString)
		{
			query = queryString;
		}

		public ManagementObjectCollection Get()
		{
			Match m = Regex.Match(query, "^select .+ from (\\w+)(?: where (\\w+)\\s*=\\s*'?([^']*)'?)?$", RegexOptions.IgnoreCase);
			if (!m.Success)
				throw new ManagementException("Invalid query");
			string propertyName = m.Groups[2].Success ? m.Groups[2].Value : null;
			return new ManagementObjectCollection(Repository.Select(Repository.Load(), m.Groups[1].Value, propertyName, m.Groups[3].Value));
		}
	}

	/// <summary>
	/// the instances a query found
	/// </summary>
	public class ManagementObjectCollection : IEnumerable
	{
		private List<ManagementObject> objects;

		internal ManagementObjectCollection(IEnumerable<JsonObject> instances)
		{
			objects = instances.Select(instance => new ManagementObject(instance)).ToList();
		}

		public IEnumerator GetEnumerator()
		{
			return objects.GetEnumerator();
		}
	}

	/// <summary>
	/// the repository file: class names, each with a list of instances
	/// </summary>
	internal static class Repository
	{
		private static string path()
		{
			return Environment.GetEnvironmentVariable("WMI_REPOSITORY") ?? Path.Combine(AppContext.BaseDirectory, "repository.json");
		}

		internal static JsonObject Load()
		{
			return JsonNode.Parse(File.ReadAllText(path())).AsObject();
		}

		internal static void Save(JsonObject repository)
		{
			File.WriteAllText(path(), repository.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
		}

		/// <summary>
		/// the instances of a class whose property, compared as text ignoring case, equals the
		/// value; all of them where propertyName is null
		/// </summary>
		internal static IEnumerable<JsonObject> Select(JsonObject repository, string className, string propertyName, string value)
		{
			JsonArray instances = repository[className] as JsonArray ?? new JsonArray();
			return instances.Select(instance => instance.AsObject()).Where(instance => propertyName == null ||
				string.Equals(Convert.ToString(ToValue(instance[propertyName])), value, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// a stored value as WMI gives it: string, int, bool, string[] or int[]; null where there is none
		/// </summary>
		internal static object ToValue(JsonNode node)
		{
			switch (node == null ? JsonValueKind.Null : node.GetValueKind())
			{
				case JsonValueKind.String:
					return node.GetValue<string>();
				case JsonValueKind.Number:
					return node.GetValue<int>();
				case JsonValueKind.True:
				case JsonValueKind.False:
					return node.GetValue<bool>();
				case JsonValueKind.Array:
					JsonArray array = node.AsArray();
					if (array.Count > 0 && array[0].GetValueKind() == JsonValueKind.Number)
						return array.Select(element => element.GetValue<int>()).ToArray();
					return array.Select(element => element.GetValue<string>()).ToArray();
				default:
					return null;
			}
		}
	}
}
