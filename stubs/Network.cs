// Stand-in for the Windows network that the report reads: the JSON file named by the environment
// variable LSR_NETWORK, loaded once per path. What the program adds to it stays in memory.
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Management;
using System.Text.Json;

namespace Stubs
{
	class Network
	{
		static readonly Dictionary<string, Network> Loaded = new Dictionary<string, Network>();

		// The "forest" of the file; null when the file, or its forest, is missing.
		public JsonElement? Forest;

		// Distinguished name, then attribute name, to the attribute's values.
		public Dictionary<string, Dictionary<string, PropertyValueCollection>> Directory = new Dictionary<string, Dictionary<string, PropertyValueCollection>>(StringComparer.OrdinalIgnoreCase);

		// Machine name, then WMI class name, to the class's instances.
		public Dictionary<string, Dictionary<string, List<ManagementObject>>> Machines = new Dictionary<string, Dictionary<string, List<ManagementObject>>>(StringComparer.OrdinalIgnoreCase);

		public static Network Current
		{
			get
			{
				string path = Environment.GetEnvironmentVariable("LSR_NETWORK") ?? "";
				if (!Loaded.TryGetValue(path, out Network network))
					Loaded[path] = network = new Network(path);
				return network;
			}
		}

		Network(string path)
		{
			if (!File.Exists(path))
				return;
			JsonElement root = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
			if (root.TryGetProperty("forest", out JsonElement forest))
				Forest = forest;

			if (root.TryGetProperty("directory", out JsonElement directory))
				foreach (JsonProperty entry in directory.EnumerateObject())
				{
					Directory[entry.Name] = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);
					foreach (JsonProperty attribute in entry.Value.EnumerateObject())
					{
						PropertyValueCollection values = new PropertyValueCollection();
						foreach (JsonElement value in attribute.Value.EnumerateArray())
							values.Add(Value(value));
						Directory[entry.Name][attribute.Name] = values;
					}
				}

			if (root.TryGetProperty("machines", out JsonElement machines))
				foreach (JsonProperty machine in machines.EnumerateObject())
				{
					Dictionary<string, List<ManagementObject>> classes = new Dictionary<string, List<ManagementObject>>(StringComparer.OrdinalIgnoreCase);
					foreach (JsonProperty wmiClass in machine.Value.EnumerateObject())
					{
						classes[wmiClass.Name] = new List<ManagementObject>();
						foreach (JsonElement instance in wmiClass.Value.EnumerateArray())
						{
							ManagementObject managementObject = new ManagementObject { Machine = classes, ClassName = wmiClass.Name };
							foreach (JsonProperty property in instance.EnumerateObject())
								managementObject[property.Name] = Value(property.Value);
							classes[wmiClass.Name].Add(managementObject);
						}
					}
					Machines[machine.Name] = classes;
				}
		}

		// JSON numbers become UInt32, as WMI gives them; strings stay strings.
		static object Value(JsonElement value)
		{
			return value.ValueKind == JsonValueKind.Number ? value.GetUInt32() : (object)value.GetString();
		}
	}
}
