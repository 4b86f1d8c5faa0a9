/*
 * Runs the built report program in a child dotnet process against a generated JSON network file,
 * then checks its exit code and standard output. Network assembles the forest, the directory and
 * the machines. The smaller builders write the WMI class fragments that are spliced into the
 * machines. Each test builds one network, runs the program in Summary or Detail mode or with no
 * argument, and asserts on the printed text. Server cuts one server's section out of the output so
 * the asserts can't match another server's lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace LicenseServerReport.Tests
{
	// Each test runs the built program as a user runs it, on a network file of its own (see stubs/).
	public class ReportTests
	{
		// Runs the program with LSR_NETWORK naming a file that holds network, or unset when network is null.
		static (int ExitCode, string Output) Run(string network, params string[] args)
		{
			// Only standard output is captured. Anything the program writes to standard error goes
			// to the runner's console.
			ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
			// The program's dll is expected in the test assembly's output folder.
			start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "LicenseServerReport.dll"));
			foreach (string arg in args)
				start.ArgumentList.Add(arg);
			// An LSR_NETWORK inherited from the runner is removed first, so a null network really
			// leaves the variable unset. The stub then finds no file and sees no forest.
			start.Environment.Remove("LSR_NETWORK");
			if (network != null)
			{
				// Each call writes its own temp file, so runs never share a network.
				string file = Path.GetTempFileName();
				File.WriteAllText(file, network);
				start.Environment["LSR_NETWORK"] = file;
			}
			using Process process = Process.Start(start);
			// Output is read to the end before WaitForExit; waiting first could block once the
			// pipe buffer fills.
			string output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return (process.ExitCode, output);
		}

		// A forest of one domain with the given domain controllers, whose directory names the given
		// servers in a TS-Enterprise-License-Server object, and the given machines.
		static string Network(string[] domainControllers, string[] siteServers, params string[] machines)
		{
			// Each site server gets a computer entry with its DNS host name. Each entry starts
			// with ", ", so it follows the license-server object inside the same directory object,
			// and none are written when siteServers is empty. In the $$ raw strings, {{ }}
			// interpolates and single braces stay literal JSON.
			string computers = string.Concat(siteServers.Select(name => $$""", "CN={{name}},CN=Computers,DC=corp,DC=example": { "dNSHostName": [ "{{name}}.corp.example" ] }"""));
			// Domain controllers become name.corp.example. The siteServer attribute lists computer
			// distinguished names, so a machine can be a candidate both as a controller and
			// through the directory.
			return $$"""
				{ "forest": { "domains": [ { "name": "corp.example", "domainControllers": [ {{string.Join(", ", domainControllers.Select(name => $"\"{name}.corp.example\""))}} ] } ] },
				  "directory": { "RootDSE": { "configurationNamingContext": [ "CN=Configuration,DC=corp,DC=example" ] },
				    "CN=TS-Enterprise-License-Server,CN=Site1,CN=Sites,CN=Configuration,DC=corp,DC=example":
				      { "siteServer": [ {{string.Join(", ", siteServers.Select(name => $"\"CN={name},CN=Computers,DC=corp,DC=example\""))}} ] } {{computers}} },
				  "machines": { {{string.Join(", ", machines)}} } }
				""";
		}

		/// <summary>
		/// The first test expects ServerRole 1 to print Scope: DOMAIN and 2 to print Scope: FOREST.
		/// Win32_TSLicenseReport starts empty, so a generated report is its only instance.
		/// </summary>
		static string LicenseServer(string name, int serverRole, string keyPacks, string issuedLicenses = "", string reportEntries = "") => $$"""
			"{{name}}": { "Win32_TSLicenseServer": [ { "ServerRole": {{serverRole}} } ], "Win32_TSLicenseKeyPack": [ {{keyPacks}} ],
			  "Win32_TSIssuedLicense": [ {{issuedLicenses}} ], "Win32_TSLicenseReport": [], "Win32_TSLicenseReportEntry": [ {{reportEntries}} ] }
			""";

		/// <summary>
		/// The version becomes "Windows Server &lt;version&gt;". The tests expect per-device counts
		/// grouped by it, and keyPackType and productType choose the section, as the last test
		/// spells out.
		/// </summary>
		static string KeyPack(int id, int keyPackType, int productType, string version, int total) =>
			$$"""{ "KeyPackId": {{id}}, "KeyPackType": {{keyPackType}}, "ProductType": {{productType}}, "ProductVersion": "Windows Server {{version}}", "TotalLicenses": {{total}} }""";

		/// <summary>
		/// Every license built here has status 2. The detail test shows that one with status 4 is
		/// not listed.
		/// </summary>
		static string IssuedLicense(int keyPackId, string computer) =>
			$$"""{ "KeyPackId": {{keyPackId}}, "LicenseStatus": 2, "sIssuedToComputer": "{{computer}}", "ExpirationDate": "20270301093000.000000+000" }""";

		/// <summary>
		/// Each report entry is one issued per-user CAL, so it raises the per-user Issued count by
		/// one.
		/// </summary>
		static string ReportEntry(string user) =>
			$$"""{ "User": "{{user}}", "ProductVersion": "Windows Server 2008", "ExpirationDate": "20270115120000.000000+000" }""";

		// What the report prints for one server, from its name to the line that ends it.
		static string Server(string output, string name)
		{
			int start = output.IndexOf("License Server: " + name + "\n");
			Assert.True(start >= 0, output);
			return output.Substring(start, output.IndexOf("-----", start) - start);
		}

		[Fact]
		public void SummaryPrintsEachServerAndTheForestTotals()
		{
			// "CORP\\\\alice" is CORP\\alice in the JSON text, which JSON decodes to CORP\alice,
			// as the detail test expects.
			var (exitCode, output) = Run(Network(new[] { "DC01" }, new[] { "LS01" },
				LicenseServer("dc01", 1, KeyPack(1, 2, 1, "2008", 10) + ", " + KeyPack(2, 2, 0, "2003", 7), reportEntries: ReportEntry("CORP\\\\alice")),
				LicenseServer("ls01", 2, KeyPack(1, 2, 1, "2008", 40), reportEntries: ReportEntry("CORP\\\\bob") + ", " + ReportEntry("CORP\\\\carol"))), "Summary");

			Assert.Equal(0, exitCode);
			string dc01 = Server(output, "DC01"), ls01 = Server(output, "LS01");
			Assert.Contains("Scope: DOMAIN", dc01);
			// On dc01, one 10-CAL per-user pack and one report entry give Issued 1 and Available
			// 9. On ls01, 40 CALs and two entries give 38. The summary adds these to 50 installed,
			// 3 issued and 47 available.
			Assert.Contains("Installed: 10    Issued:1  Available:9", dc01);
			Assert.Contains("Installed: 7    Issued:0  Available:7", dc01);
			Assert.Contains("Scope: FOREST", ls01);
			Assert.Contains("Installed: 40    Issued:2  Available:38", ls01);
			// Summary mode prints no per-CAL details.
			Assert.DoesNotContain("CALs details", output);
			string summary = output.Substring(output.IndexOf("SUMMARY OF ALL LICENSE SERVER"));
			Assert.Contains("Installed: 50  Issued: 3 Available: 47", summary);
			Assert.Contains("Installed: 7  Issued: 0     Available: 7", summary);
		}

		[Fact]
		public void DetailListsEachIssuedCalWithItsOsVersionAndExpiryDate()
		{
			string issued = """
				{ "KeyPackId": 7, "LicenseStatus": 2, "sIssuedToComputer": "WS001", "ExpirationDate": "20270301093000.000000+000" },
				{ "KeyPackId": 7, "LicenseStatus": 4, "sIssuedToComputer": "WS002", "ExpirationDate": "20270301093000.000000+000" }
				""";
			var (exitCode, output) = Run(Network(new[] { "LS01" }, new string[0],
				LicenseServer("ls01", 2, KeyPack(7, 2, 0, "2003", 5), issued, ReportEntry("CORP\\\\alice"))), "detail");
			// The first run passes "detail" in lower case and still expects exit 0, so the mode is
			// matched ignoring case. The second server has no key packs, licenses or entries,
			// which should give both "No ... Issued" lines.
			var (_, empty) = Run(Network(new[] { "LS02" }, new string[0], LicenseServer("ls02", 2, "")), "Detail");

			Assert.Equal(0, exitCode);
			string ls01 = Server(output, "LS01");
			// The expected date is formatted with the test process's culture, which matches only
			// if the program formats with the same one.
			Assert.Contains($"User Name: CORP\\alice      OS Version:Windows Server 2008      ExpiryDate:{new DateTime(2027, 1, 15, 12, 0, 0)}", ls01);
			Assert.Contains($"Machine Name: WS001      OS Version:Windows Server 2003      ExpiryDate:{new DateTime(2027, 3, 1, 9, 30, 0)}", ls01);
			Assert.DoesNotContain("WS002", ls01);
			Assert.Contains("No Per User CAL Issued", empty);
			Assert.Contains("No Per Device CAL Issued", empty);
		}

		[Fact]
		public void PerDeviceIssuedAndAvailableFollowTheIssuedLicensesByOsVersion()
		{
			// ls01 has 5 CALs for 2000 with one issued (5/1/4) and 25 for 2008 with two issued
			// (25/2/23). A 2003 row with zeros still appears. Adding ls02's 10 and 1 makes the
			// 2008 summary 35/3/32.
			var (_, output) = Run(Network(new[] { "LS01", "LS02" }, new string[0],
				LicenseServer("ls01", 2, KeyPack(1, 2, 0, "2000", 5) + ", " + KeyPack(2, 2, 0, "2008", 25),
					string.Join(", ", IssuedLicense(1, "WS001"), IssuedLicense(2, "WS002"), IssuedLicense(2, "WS003"))),
				LicenseServer("ls02", 2, KeyPack(3, 2, 0, "2008", 10), IssuedLicense(3, "WS004"))), "Summary");

			string ls01 = Server(output, "LS01");
			Assert.Contains("Windows Server 2000:\n           Installed: 5    Issued:1  Available:4", ls01);
			Assert.Contains("Windows Server 2003:\n           Installed: 0    Issued:0  Available:0", ls01);
			Assert.Contains("Windows Server 2008:\n           Installed: 25    Issued:2  Available:23", ls01);
			string summary = output.Substring(output.IndexOf("SUMMARY OF ALL LICENSE SERVER"));
			Assert.Contains("Windows Server 2000\n               Installed: 5  Issued: 1     Available: 4", summary);
			Assert.Contains("Windows Server 2008\n               Installed: 35  Issued: 3     Available: 32", summary);
		}

		[Fact]
		public void AnIssuedLicenseWithoutItsKeyPackIsListedAndTheOnesAfterItToo()
		{
			// The license for pack 99 matches no pack. It should be listed with an empty OS
			// version and counted nowhere, while WS002 still counts under 2003 (5/1/4).
			var (_, output) = Run(Network(new[] { "LS01" }, new string[0],
				LicenseServer("ls01", 2, KeyPack(7, 2, 0, "2003", 5), IssuedLicense(99, "WS001") + ", " + IssuedLicense(7, "WS002"))), "Detail");

			string ls01 = Server(output, "LS01");
			Assert.Contains($"Machine Name: WS001      OS Version:      ExpiryDate:{new DateTime(2027, 3, 1, 9, 30, 0)}", ls01);
			Assert.Contains("Machine Name: WS002      OS Version:Windows Server 2003", ls01);
			Assert.Contains("Installed: 0    Issued:0", ls01);
			Assert.Contains("Installed: 5    Issued:1  Available:4", ls01);
		}

		[Fact]
		public void AnArgumentWithoutSummaryOrDetailPrintsTheUsage()
		{
			// The output starts with the usage text even though no network is set, so the argument
			// is checked before the forest is read.
			var (exitCode, output) = Run(null, "Full");

			Assert.Equal(1, exitCode);
			Assert.StartsWith("Invalid Output", output);
			Assert.Contains("LicenseServerReport.Exe [Summary | Detail]", output);
		}

		[Fact]
		public void WithoutAForestTheProgramStopsWithTheError()
		{
			// With no argument and no network file, the stub's forest error is printed after
			// "Error: ".
			var (exitCode, output) = Run(null);

			Assert.Equal(1, exitCode);
			Assert.StartsWith("Error: Current security context is not associated with an Active Directory domain or forest.", output);
		}

		[Fact]
		public void CandidatesThatAreNoLicenseServersAreLeftOut()
		{
			// dc02 is no machine in the file, so the stub fails with an RPC error. dc01 has no WMI
			// classes. Both must give "Unable to verify" and no summary.
			var (exitCode, output) = Run(Network(new[] { "DC01", "DC02" }, new string[0], "\"dc01\": {}"));

			Assert.Equal(0, exitCode);
			Assert.Contains("Unable to verify if License Server is installed on dc01", output);
			Assert.Contains("Unable to verify if License Server is installed on dc02", output);
			Assert.Contains("There are no License Server", output);
			Assert.DoesNotContain("SUMMARY", output);
		}

		[Fact]
		public void ADomainControllerNamedInTheDirectoryIsReportedOnce()
		{
			// DC01 is both a domain controller and a site server, yet it must appear only once.
			var (_, output) = Run(Network(new[] { "DC01" }, new[] { "DC01" }, LicenseServer("dc01", 2, "")));

			Assert.Single(Regex.Matches(output, "License Server: DC01"));
		}

		[Fact]
		public void OnlyKeyPacksOfTypes1235AreCountedPerUserAndPerDevice()
		{
			// Totals are distinct powers of ten, so a wrongly included pack shows up in the sum:
			// adding the type-4 pack would turn 50000 into 54000. The type-1 per-user pack shows
			// "Tracking not supported", type 5 is counted, and types 2 and 3 land under their
			// versions.
			string keyPacks = string.Join(", ", KeyPack(1, 1, 1, "2003", 1), KeyPack(2, 2, 0, "2000", 20), KeyPack(3, 3, 0, "2008", 300),
				KeyPack(4, 4, 1, "2008", 4000), KeyPack(5, 5, 1, "2008", 50000), KeyPack(6, 4, 0, "2003", 600000));
			var (_, output) = Run(Network(new[] { "LS01" }, new string[0], LicenseServer("ls01", 2, keyPacks)));

			string ls01 = Server(output, "LS01");
			// The split assumes the per-user section comes before "Per Device".
			string perUser = ls01.Substring(0, ls01.IndexOf("Per Device")), perDevice = ls01.Substring(ls01.IndexOf("Per Device"));
			Assert.Contains("Installed: 1    Tracking not supported", perUser);
			Assert.Contains("Installed: 50000    Issued:0  Available:50000", perUser);
			Assert.Contains("Windows Server 2000:\n           Installed: 20    Issued:0", perDevice);
			Assert.Contains("Windows Server 2003:\n           Installed: 0    Issued:0", perDevice);
			Assert.Contains("Windows Server 2008:\n           Installed: 300    Issued:0", perDevice);
		}
	}
}
