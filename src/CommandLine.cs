using System;
using System.Text;

namespace Velvifen.Tools.ChangeIP
{
	/// <summary>
	/// reads the command line. a switch is written /name, and a switch that takes a value is
	/// followed by it as the next argument.
	/// </summary>
	internal class CommandLine
	{
		public string InterfaceNumber = string.Empty;
		public string Ip              = string.Empty;
		public string Mask            = string.Empty;
		public string Gateway         = string.Empty;
		public string Dns             = string.Empty;
		public string dump            = string.Empty;

		public bool s       = false;
		public bool t       = false;
		public bool man     = false;
		public bool doc     = false;
		public bool dhcp    = false;
		public bool dhcpip  = false;
		public bool dhcpdns = false;

		/// <summary>
		/// each switch: its name, the field it sets, its argument (empty for a flag) and its description
		/// </summary>
		private static readonly string[,] switches = 
		{
			{"s",       "s",               "",        "Get available network interfaces. With /eth n: get interface info (long)"},
			{"eth",     "InterfaceNumber", "n",       "Get interface info (short) of interface number n, as /s lists it"},
			{"ip",      "Ip",              "a[,a..]", "Set IP Address, or multiple ip addresses"},
			{"mask",    "Mask",            "m[,m..]", "Set Subnet Mask, one for each ip address"},
			{"gw",      "Gateway",         "g[,g..]", "Set gateways (the first gateway gets a metric of 1, the second 2..)"},
			{"dns",     "Dns",             "d[,d..]", "Set dns server, or multiple dns servers"},
			{"dhcp",    "dhcp",            "",        "Set dhcp (dns and ip address)"},
			{"dhcpip",  "dhcpip",          "",        "Set dhcp (ip address only)"},
			{"dhcpdns", "dhcpdns",         "",        "Set dhcp (dns only)"},
			{"dump",    "dump",            "file",    "Dump the current tcp/ip configuration to a text file. you'll get the current config in changeip syntax. so just dump to a .cmd file - ready for reuse"},
			{"t",       "t",               "",        "gives you more info about WMI return codes"},
			{"man",     "man",             "",        "show help notes and examples"},
			{"doc",     "doc",             "",        "open the online docs"}
		};

		/// <summary>
		/// what the program does, then each switch with its argument and its description
		/// </summary>
		public string GetUsage()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("ChangeIP shows and changes the tcp/ip settings of a network interface through WMI.\n\n");
			for (int i = 0; i < switches.GetLength(0); i++)
			{
				sb.Append(("/" + switches[i, 0] + " " + switches[i, 2]).Trim() + "\n");
				foreach (string line in IPConfig.FormatStringForConsole(switches[i, 3]))
					sb.Append("    " + line + "\n");
			}
			return sb.ToString();
		}

		/// <summary>
		/// sets the fields from the switches. on a wrong argument it prints what is wrong and the
		/// usage, and returns false.
		/// </summary>
		public bool ParseAndContinue(string[] args)
		{
			for (int i = 0; i < args.Length; i++)
			{
				string error = null;
				int n        = indexOf(args[i]);

				if (n < 0)
					error = args[i].StartsWith("/") ? "is not a known switch" : "is neither a switch nor a switch's value";
				else if (switches[n, 2] == string.Empty)
					setField(n, true);
				else if (i + 1 < args.Length)
					setField(n, args[++i]);
				else
					error = "needs a value: " + switches[n, 2];

				if (error != null)
				{
					Console.WriteLine("'{0}' {1}\n", args[i], error);
					Console.WriteLine(GetUsage());
					return false;
				}
			}
			return true;
		}

		private int indexOf(string arg)
		{
			for (int i = 0; i < switches.GetLength(0); i++)
				if (arg == "/" + switches[i, 0])
					return i;
			return -1;
		}

		private void setField(int n, object value)
		{
			GetType().GetField(switches[n, 1]).SetValue(this, value);
		}
	}
}
