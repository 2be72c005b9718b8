/*
 * runs the built program as a child process with dotnet and checks what it prints. Each test
 * points the child at its own copy of repository.json, so the changes one run writes can be read
 * back by a later run or by reading the file itself. Several tests make changes and show the
 * interface in the same run, so the output already reflects what was stored.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using Xunit;

namespace Velvifen.Tools.ChangeIP.Tests
{
	/// <summary>
	/// runs ChangeIP as its users do, dotnet ChangeIP.dll SWITCHES, each test on a fresh copy of
	/// the WMI stand-in's repository
	/// </summary>
	public class JobTests : IDisposable
	{
		/// <summary>
		/// xunit makes a new instance for each test, so each test gets a fresh temporary file that
		/// the constructor fills from the seed.
		/// </summary>
		private string repository = Path.GetTempFileName();

		public JobTests()
		{
			// GetTempFileName has already created the file, so the copy must be allowed to
			// overwrite it.
			File.Copy(Path.Combine(AppContext.BaseDirectory, "repository.json"), repository, true);
		}

		public void Dispose()
		{
			File.Delete(repository);
		}

		/// <summary>
		/// args is split on spaces, so no single argument can contain a space, and "" passes no
		/// arguments at all. pathFirst puts a directory at the front of PATH, so a program found
		/// there wins over any other with the same name.
		/// </summary>
		private string run(string args, string pathFirst = null)
		{
			ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
			start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ChangeIP.dll"));
			foreach (string arg in args.Split(' ', StringSplitOptions.RemoveEmptyEntries))
				start.ArgumentList.Add(arg);
			// the child reads this variable to find its repository, so every read and every write
			// goes to this test's copy.
			start.Environment["WMI_REPOSITORY"] = repository;
			if (pathFirst != null)
				start.Environment["PATH"] = pathFirst + Path.PathSeparator + start.Environment["PATH"];
			using (Process process = Process.Start(start))
			{
				// all output is read before waiting, because waiting first could block once the
				// output pipe fills.
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output;
			}
		}

		[Fact]
		public void NoSwitchesPrintsEverySwitchWithItsWrappedDescription()
		{
			string output = run("");
			// every heading is "/" plus the name and its argument, on a line of its own, followed
			// by a description line indented by four spaces.
			foreach (string head in new string[] {"/s", "/eth n", "/ip a[,a..]", "/mask m[,m..]", "/gw g[,g..]", "/dns d[,d..]",
				"/dhcp", "/dhcpip", "/dhcpdns", "/dump file", "/t", "/man", "/doc"})
				Assert.Contains("\n" + head + "\n    ", output);
			// the dump description is longer than one line, so this checks where it is broken and
			// that the next line is indented too.
			Assert.Contains("/dump file\n    Dump the current tcp/ip configuration to a text file. you'll get the\n    current config", output);
		}

		[Theory]
		[InlineData("/eht 1 /dns 198.51.100.7", "'/eht' is not a known switch")]
		[InlineData("/dns 198.51.100.7 /eth", "'/eth' needs a value: n")]
		[InlineData("/eth 1 /dns 198.51.100.7 198.51.100.8", "'198.51.100.8' is neither a switch nor a switch's value")]
		public void AWrongCommandLinePrintsTheErrorAndTheUsageAndChangesNothing(string args, string error)
		{
			string seed = File.ReadAllText(repository);
			// the expected text is the error line, then the blank line that Console.WriteLine adds
			// after the trailing "\n", then exactly what a run with no switches prints.
			Assert.Equal(error + "\n\n" + run(""), run(args));
			Assert.Equal(seed, File.ReadAllText(repository));
		}

		[Fact]
		public void ManPrintsTheExamples()
		{
			string output = run("/man");
			Assert.StartsWith("Examples:\n", output);
			Assert.Contains("changeip /eth n /dump currSettings.cmd\n", output);
		}

		[Fact]
		public void DocHandsTheAddressToTheDesktopOpener()
		{
			// walks up from the test output directory to stubs/bin, which is then searched first
			// for the opener.
			string bin = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/bin"));
			Assert.Equal("xdg-open stand-in, opening: http://www.toolmaker.example/ChangeIP/Docs/\n", run("/doc", bin));
		}

		[Fact]
		public void ListShowsOnlyTheIPEnabledInterfaces()
		{
			string output = run("/s");
			Assert.Contains("Interface Number : 1\n[00000001] Wired Ethernet Adapter\n SVC: 'e1dexpress' MAC: [00:15:5D:00:00:01]\n", output);
			Assert.Contains("Interface Number : 2\n", output);
			Assert.DoesNotContain("Interface Number : 3", output);
		}

		[Fact]
		public void EthShowsTheShortView()
		{
			Assert.Equal("[00000002] Wireless Network Adapter\n\n" +
				"DHCP                      :    True\n" +
				"DHCPServer                :    203.0.113.1\n" +
				"DNS Server                :    203.0.113.1 \n" +
				"MAC Address               :    00:15:5D:00:00:02\n" +
				"IP  Address               :    203.0.113.50 \n" +
				"Subnet Mask               :    255.255.255.0 \n" +
				"Default Gateway           :    203.0.113.1 \n\n", run("/eth 2"));
		}

		[Fact]
		public void EthWithSShowsTheLongView()
		{
			string output = run("/eth 1 /s");
			Assert.Contains("MTU                       :    1500\n", output);
			Assert.Contains("DNSHostName               :    workstation\n", output);
			Assert.Contains("IP  Address               :    192.0.2.10 \n", output);
		}

		[Theory]
		[InlineData("/ip 192.0.2.20,192.0.2.21 /mask 255.255.255.0,255.255.0.0", "192.0.2.20 192.0.2.21 ", "255.255.255.0 255.255.0.0 ")]
		[InlineData("/ip 192.0.2.20", "192.0.2.20 ", "255.255.255.0 ")]
		[InlineData("/mask 255.255.0.0", "192.0.2.10 ", "255.255.0.0 ")]
		public void IpAndMaskAreStoredAndShown(string set, string addresses, string masks)
		{
			string output = run("/eth 1 " + set);
			Assert.Contains("IP  Address               :    " + addresses + "\n", output);
			Assert.Contains("Subnet Mask               :    " + masks + "\n", output);
		}

		[Fact]
		public void DnsServersAreStoredAndShown()
		{
			Assert.Contains("DNS Server                :    198.51.100.7 198.51.100.8 \n", run("/eth 1 /dns 198.51.100.7,198.51.100.8"));
		}

		[Fact]
		public void GatewaysAreStoredWithMetricsOneToN()
		{
			Assert.Contains("Default Gateway           :    192.0.2.1 192.0.2.2 \n", run("/eth 1 /gw 192.0.2.1,192.0.2.2"));
			// the first stored instance is read, and its metrics must be 1 and 2, in the order of
			// the gateways.
			JsonNode stored = JsonNode.Parse(File.ReadAllText(repository))["Win32_NetworkAdapterConfiguration"][0];
			Assert.Equal("[1,2]", stored["GatewayCostMetric"].ToJsonString());
		}

		[Theory]
		[InlineData("/dhcp", "True", "")]
		[InlineData("/dhcpip", "True", "198.51.100.53 ")]
		[InlineData("/dhcpdns", "False", "")]
		public void DhcpHandsBackTheAddressTheDnsListOrBoth(string set, string dhcp, string dns)
		{
			// after /dhcp the DNS list is empty, and after /dhcpip a list remains, while /dhcpdns
			// clears the list but leaves DHCP off.
			string output = run("/eth 1 " + set);
			Assert.Contains("DHCP                      :    " + dhcp + "\n", output);
			Assert.Contains("DNS Server                :    " + dns + "\n", output);
		}

		[Theory]
		[InlineData("", "ChangeIP /eth 2 /ip 203.0.113.50 /mask 255.255.255.0 /gw 203.0.113.1 /dns 203.0.113.1")]
		[InlineData("/eth 2 /dhcpdns", "ChangeIP /eth 2 /ip 203.0.113.50 /mask 255.255.255.0 /gw 203.0.113.1 /dns ")]
		public void DumpWritesTheConfigAsAChangeIPCommand(string before, string command)
		{
			string file = repository + ".cmd";
			// a run with no switches only prints the usage, so the first case dumps the seed
			// unchanged. The second case clears the DNS list first, so the dumped command ends
			// with an empty "/dns ".
			run(before);
			Assert.Equal("Config dumped to: " + file + "\n", run("/eth 2 /dump " + file));
			Assert.Equal(command, File.ReadAllText(file));
			File.Delete(file);
		}

		[Fact]
		public void TracePrintsTheReturnCodesAndAMalformedAddressStaysUnstored()
		{
			string output = run("/eth 1 /t /ip 192.0.2.300 /dns 198.51.100.7");
			Assert.Contains("Return Code : 70\n", output);
			Assert.Contains("Return Code : 0\n", output);
			Assert.Contains("IP  Address               :    192.0.2.10 \n", output);
			Assert.Contains("DNS Server                :    198.51.100.7 \n", output);
		}

		[Theory]
		[InlineData("abc", "The input string 'abc' was not in a correct format.")]
		[InlineData("99", "Not found")]
		public void AWrongInterfaceIsReported(string number, string reason)
		{
			// "abc" fails to parse as a number, and 99 matches no instance, so find throws "Not
			// found".
			Assert.Equal("Error!!!\n" + reason + "\n", run("/eth " + number));
		}
	}
}
