/*
 * Reads and changes the TCP/IP settings of one network adapter through WMI's
 * Win32_NetworkAdapterConfiguration class, and prints adapter lists, settings and usage text to
 * the console. Setting InterfaceNumber loads the adapter object into the shared field mo, and the
 * setting, showing and dumping methods all work on that object, so it must be set before them;
 * only ShowInterfaces, ShowManual and the static FormatStringForConsole do without it. Each setter
 * splits comma-separated input into string arrays, fills the parameters of a WMI method, invokes
 * it on mo and traces the method's return code when Verbose is on. DumpConfig turns the adapter's
 * current addresses back into a ChangeIP command line.
 */
using System;
using System.Management;
using System.Diagnostics;
using System.Collections;
using System.Text;
using System.IO;

namespace Velvifen.Tools.ChangeIP
{
	/// <summary>
	/// Code manipulates ip settings through wmi
	/// </summary>
	internal class IPConfig
	{
		/// <summary>
		/// The selected adapter's WMI object; null until InterfaceNumber is set, so any method that
		/// reads it before then fails.
		/// </summary>
		private ManagementObject mo  = null;
		/// <summary>
		/// Gates every Trace line in this class, including the WMI return codes, so with it off the
		/// setters give no feedback on whether WMI accepted the change.
		/// </summary>
		public bool Verbose = false;

		/// <summary>
		/// Chooses which parts SetDhcp hands back to DHCP: Full does both the address and the DNS
		/// servers, the other two only one each.
		/// </summary>
		public enum DhcpLevel 
		{
			Full      = 0, 
			IPAddress = 1, 
			Dns       = 2
		}
		
		/// <summary>
		/// Listeners is a global collection, so each new IPConfig adds another console listener and
		/// every trace line would be printed once per instance created.
		/// </summary>
		public IPConfig()
		{
			//set up tracing
			Trace.Listeners.Add(new TextWriterTraceListener(System.Console.Out));
		}

		/// <summary>
		/// by passing in the interface number, we get a reference to the wmi object
		/// </summary>
		public int InterfaceNumber
		{
			set 
			{
				// Builds a WMI object path keyed on the adapter index, e.g. 7 gives
				// "Win32_NetworkAdapterConfiguration.Index=7"; Get then loads the properties, and
				// an index with no matching adapter makes it throw.
				mo = new ManagementObject(
					"Win32_NetworkAdapterConfiguration.Index=" + 
					value.ToString());			
				mo.Get();
			}
		}

		/// <summary>
		/// Sets ip address and netmask
		/// </summary>
		public void SetAddress(string Ip, string NetMask)
		{
			// Both values go to EnableStatic in one call when both are given; with only one, the
			// other half is taken from the adapter's current setting so EnableStatic still
			// receives a full address and mask pair. Both empty does nothing.
			if(Ip != string.Empty & NetMask != string.Empty)
				setIpAndMask(Ip, NetMask);
			else if (Ip != string.Empty)
				setIp(Ip);
			else if (NetMask != string.Empty)
				setMask(NetMask);
		}

		/// <summary>
		/// /SetDnsServerSearchOrder
		/// </summary>
		/// <param name="DnsServer">comma seperated list of dns servers</param>
		public void SetDnsServer(string DnsServer)
		{
			string[] DnsServerArray = splitString(DnsServer);
			ManagementBaseObject objNewDNS    = null;
			ManagementBaseObject objSetDNS    = null;

			Trace.WriteLineIf(Verbose, "Setting DNS Servers to : " + DnsServer);
			objNewDNS  = mo.GetMethodParameters("SetDNSServerSearchOrder");
			objNewDNS["DNSServerSearchOrder"] = DnsServerArray;
			objSetDNS  = mo.InvokeMethod("SetDNSServerSearchOrder", objNewDNS, null);
			// ReturnValue is the WMI method's own status code; a rejected setting does not throw
			// here, it only shows up in this trace.
			Trace.WriteLineIf(Verbose, "Return Code : " + objSetDNS["ReturnValue"].ToString());
		}

		
		/// <summary>
		/// set gateway and metric.  metric gets index+1 so the first gateway in the list
		/// gets a metric of 1. the next gets a metric of 2..
		/// </summary>
		/// <param name="Gateway">comma seperated list of gateways</param>
		public void SetGateway(string Gateway)
		{
			string[] Gateways = splitString(Gateway);
			// One metric per gateway, at the same position, because SetGateways pairs
			// DefaultIPGateway and GatewayCostMetric by index.
			int[] Metrics     = new int[Gateways.GetLength(0)];
			
			// set gateway metric to +n for each gateway
			for(int i=0; i<Gateways.GetLength(0); i++)
				Metrics[i] = i+1;

			ManagementBaseObject objNewGateway   = null;
			ManagementBaseObject objSetGatewayMetrics = null;

			Trace.WriteLineIf(Verbose, "Setting the Gateway to : " + Gateway);
			objNewGateway   = mo.GetMethodParameters("SetGateways");
			objNewGateway["DefaultIPGateway"]   = Gateways;
			objNewGateway["GatewayCostMetric"]  = Metrics;
			objSetGatewayMetrics = mo.InvokeMethod("SetGateways", objNewGateway, null);
			Trace.WriteLineIf(Verbose, "Return Code : " + objSetGatewayMetrics["ReturnValue"].ToString());
		}

		public void SetDhcp(DhcpLevel Level)
		{
			// A value outside the three enum members matches no case and changes nothing.
			switch (Level)
			{
				case DhcpLevel.Full:
					setIPDhcp();
					setDnsDhcp();
					break;
				case DhcpLevel.IPAddress:
					setIPDhcp();
					break;
				case DhcpLevel.Dns:
					setDnsDhcp();
					break;
			}
		}

		/// <summary>
		/// show network interfaces that support tcp/ip
		/// </summary>
		public void ShowInterfaces()
		{
			// Only adapters with IP enabled are listed; the Index printed here is the number to
			// pass as InterfaceNumber.
			ManagementObjectSearcher objSearcher = new ManagementObjectSearcher("Select Index, Caption, ServiceName, MACAddress from Win32_NetworkAdapterConfiguration where IPEnabled=true");
			ManagementObjectCollection objCollection = objSearcher.Get();
			// The loop variable has the same name as the field and hides it, so listing adapters
			// leaves the selected adapter untouched.
			foreach (ManagementObject mo in objCollection)
			{
				Console.WriteLine("Interface Number : " + mo["Index"]);
				Console.WriteLine("{0}\n SVC: '{1}' MAC: [{2}]\n", mo["Caption"], mo["ServiceName"], mo["MACAddress"]);
			}
		}

		/// <summary>
		/// show a condensed list of settings
		/// </summary>
		public void ShowInterfaceInfoShort()
		{
			// Refreshes the properties first so that changes made by the setters earlier in the
			// run are shown, not the values loaded when the interface was selected.
			mo.Get();
			if ( mo != null )
			{
				Console.WriteLine( mo["Caption"] + "\n");
				Console.WriteLine("DHCP                      :    " + mo["DHCPEnabled"]);
				Console.WriteLine("DHCPServer                :    " + mo["DHCPServer"]);
				Console.WriteLine("DNS Server                :    " + ShowWMIArray(mo["DNSServerSearchOrder"]));
				Console.WriteLine("MAC Address               :    " + mo["MACAddress"]);
				Console.WriteLine("IP  Address               :    " + ShowWMIArray(mo["IPAddress"]));
				Console.WriteLine("Subnet Mask               :    " + ShowWMIArray(mo["IPSubnet"]));
				Console.WriteLine("Default Gateway           :    " + ShowWMIArray(mo["DefaultIPGateway"]));
				Console.WriteLine();
			}
		}

		/// <summary>
		/// show help notes and examples
		/// </summary>
		public void ShowManual()
		{ 
			Console.WriteLine("Examples:");
			Console.WriteLine("");
			
			Console.WriteLine("Get available network interfaces");
			Console.WriteLine("changeip /s");
			Console.WriteLine("");
			
			Console.WriteLine("Get interface info (short)");
			Console.WriteLine("changeip /eth n");
			Console.WriteLine("");
			
			Console.WriteLine("Get interface info (long)");
			Console.WriteLine("changeip /eth n /s");
			Console.WriteLine("");
			
			Console.WriteLine("Set IP Address and Subnet Mask");
			Console.WriteLine("changeip /eth n /ip 192.168.0.100 /mask 255.255.255.0");
			Console.WriteLine("");
			
			Console.WriteLine("Set multiple ip addresses");
			Console.WriteLine("changeip /eth n /ip 192.168.0.100,192.168.0.101");
			Console.WriteLine("     \t/mask 255.255.255.0,255.255.255.0");
			Console.WriteLine("");
			
			Console.WriteLine("Set dns server");
			Console.WriteLine("changeip /eth n /dns 192.168.0.5");
			Console.WriteLine("");
			
			Console.WriteLine("Set multiple dns servers");
			Console.WriteLine("changeip /eth n /dns 192.168.0.5,192.168.0.6");
			Console.WriteLine("");
			
			Console.WriteLine("Set gateways (the first gateway gets a metric of 1, the second 2..)");
			Console.WriteLine("changeip /eth n /gw 192.168.0.1,192.168.0.2");
			Console.WriteLine("");
			
			Console.WriteLine("Set dhcp (dns and ip address)");
			Console.WriteLine("changeip /eth n /dhcp");
			Console.WriteLine("");
			
			Console.WriteLine("Set dhcp (dns or ip)");
			Console.WriteLine("changeip /eth n /dhcpip or dhcpdns");
			Console.WriteLine("");
			
			Console.WriteLine("Dump the current tcp/ip configuration to a text file. you'll");
			Console.WriteLine("get the current config in changeip syntax. so just dump to a");
			Console.WriteLine(".cmd file - ready for reuse");
			Console.WriteLine("changeip /eth n /dump currSettings.cmd");
			Console.WriteLine("");
			
			Console.WriteLine("The /t switch gives you more info about WMI return codes");

		}

		/// <summary>
		/// show all available info for an interface
		/// </summary>
		public void ShowInterfaceInfo()
		{
			// Same refresh as in the short view, so the listing reflects the adapter's state at
			// the moment of the call.
			mo.Get();
			if ( mo != null )
			{
				Console.WriteLine( mo["Caption"] + "\n");
				//ip routing
				Console.WriteLine("ArpAlwaysSourceRoute      :    " + mo["ArpAlwaysSourceRoute"]);
				Console.WriteLine("ArpUseEtherSNAP           :    " + mo["ArpUseEtherSNAP"]);
				Console.WriteLine("DeadGWDetectEnabled       :    " + mo["DeadGWDetectEnabled"]);
				Console.WriteLine("IPUseZeroBroadcast        :    " + mo["IPUseZeroBroadcast"]);
				Console.WriteLine("KeepAliveInterval         :    " + mo["KeepAliveInterval"]);
				Console.WriteLine("KeepAliveTime             :    " + mo["KeepAliveTime"]);
				Console.WriteLine("MTU                       :    " + mo["MTU"]);
				Console.WriteLine("PMTUBHDetectEnabled       :    " + mo["PMTUBHDetectEnabled"]);
				Console.WriteLine("PMTUDiscoveryEnabled      :    " + mo["PMTUDiscoveryEnabled"]);
				Console.WriteLine("IPUseZeroBroadcast        :    " + mo["IPUseZeroBroadcast"]);
				Console.WriteLine("TcpWindowSize             :    " + mo["TcpWindowSize"]);
				Console.WriteLine("UseRFC1122UrgentPointer   :    " + mo["TcpUseRFC1122UrgentPointer"]);
				Console.WriteLine("TcpNumConnections         :    " + mo["TcpNumConnections"]);
				Console.WriteLine("MaxDataRetransmissions    :    " + mo["TcpMaxDataRetransmissions"]);
				Console.WriteLine("MaxConnectRetransmissions :    " + mo["TcpMaxConnectRetransmissions"]);
				Console.WriteLine("DefaultTOS                :    " + mo["DefaultTOS"]);
				Console.WriteLine("DefaultTTL                :    " + mo["DefaultTTL"]);
				Console.WriteLine();

				//IPX
				Console.WriteLine("IPXEnabled                :    " + mo["IPXEnabled"]);
				Console.WriteLine("IPXAddress                :    " + mo["IPXAddress"]);
				Console.WriteLine("IPXFrameType              :    " + mo["IPXFrameType"]);
				Console.WriteLine("IPXNetworkNumber          :    " + mo["IPXNetworkNumber"]);
				Console.WriteLine("IPXVirtualNetNumber       :    " + mo["IPXVirtualNetNumber"]);
				Console.WriteLine();

				//wins
				Console.WriteLine("WINSResolutionEnabled     :    " + mo["DNSEnabledForWINSResolution"]);
				Console.WriteLine("PrimaryServer             :    " + mo["WINSPrimaryServer"]);
				Console.WriteLine("SecondaryServer           :    " + mo["WINSSecondaryServer"]);
				Console.WriteLine("WINSEnableLMHostsLookup   :    " + mo["WINSEnableLMHostsLookup"]);
				Console.WriteLine("WINSHostLookupFile        :    " + mo["WINSHostLookupFile"]);
				Console.WriteLine("WINSScopeID               :    " + mo["WINSScopeID"]);
				Console.WriteLine("TcpipNetbiosOptions       :    " + mo["TcpipNetbiosOptions"]);
				Console.WriteLine();

				//ip security
				Console.WriteLine("IPFilterSecurityEnabled   :    " + mo["IPFilterSecurityEnabled"]);
				Console.WriteLine("IPPortSecurityEnabled     :    " + mo["IPPortSecurityEnabled"]);
				Console.WriteLine("IPSecPermitIPProtocols    :    " + ShowWMIArray(mo["IPSecPermitIPProtocols"]));
				Console.WriteLine("IPSecPermitTCPPorts       :    " + ShowWMIArray(mo["IPSecPermitTCPPorts"]));
				Console.WriteLine("IPSecPermitUDPPorts       :    " + ShowWMIArray(mo["IPSecPermitUDPPorts"]));
				Console.WriteLine();

				//dhcp
				Console.WriteLine("DHCP                      :    " + mo["DHCPEnabled"]);
				Console.WriteLine("DHCPServer                :    " + mo["DHCPServer"]);
				Console.WriteLine("Lease Expires             :    " + mo["DHCPLeaseExpires"]);
				Console.WriteLine("Lease Obtained            :    " + mo["DHCPLeaseObtained"]);
				Console.WriteLine();

				//dns
				Console.WriteLine("DNS Server                :    " + ShowWMIArray(mo["DNSServerSearchOrder"]));
				Console.WriteLine("DNSHostName               :    " + mo["DNSHostName"]);
				Console.WriteLine("SuffixSearchOrder         :    " + ShowWMIArray(mo["DNSDomainSuffixSearchOrder"]));
				Console.WriteLine("DomainDNSRegistration     :    " + mo["DomainDNSRegistrationEnabled"]);
				Console.WriteLine("FullDomainRegistration    :    " + mo["FullDNSRegistrationEnabled"]);
				Console.WriteLine();
				
				//basic
				Console.WriteLine("MAC Address               :    " + mo["MACAddress"]);
				Console.WriteLine("IP  Address               :    " + ShowWMIArray(mo["IPAddress"]));
				Console.WriteLine("Subnet Mask               :    " + ShowWMIArray(mo["IPSubnet"]));
				Console.WriteLine("Default Gateway           :    " + ShowWMIArray(mo["DefaultIPGateway"]));
				Console.WriteLine();
				
			}
		}
		
		/// <summary>
		/// builds a changeip command and writes it to file.
		/// </summary>
		public void DumpConfig(string FileName)
		{
			StringBuilder sb = new StringBuilder();
			//dump current config to file
			string IpAddresses    = string.Join(",", (string[])(mo["IPAddress"]) ?? new string[0]);
			string SubnetMasks    = string.Join(",", (string[])(mo["IPSubnet"]) ?? new string[0]);
			string Gateways       = string.Join(",", (string[])(mo["DefaultIPGateway"]) ?? new string[0]);
			string DnsServers     = string.Join(",", (string[])(mo["DNSServerSearchOrder"]) ?? new string[0]);
			
			sb.AppendFormat("/eth {0} /ip {1} /mask {2} /gw {3} /dns {4}" , mo["Index"], IpAddresses, SubnetMasks, Gateways, DnsServers);
			
			// FileMode.Create replaces any existing file of that name, and FileShare.None keeps
			// other processes out of it until the writer is disposed.
			using (StreamWriter sw = new StreamWriter(new FileStream(FileName, FileMode.Create, FileAccess.Write, FileShare.None)))
			{
				sw.Write("ChangeIP " + sb.ToString());
			}

		}

		private string ShowWMIArray(object array)
		{
			if (array != null)
			{

				StringBuilder sb = new StringBuilder();
				string[] sArray  = (string[])array;
				foreach ( string s in sArray )
					sb.Append(s + " ");
				return sb.ToString();
			}
			else
				return "";
		}

		private void setIpAndMask(string ip, string mask)
		{
			string[] IpArray   = splitString(ip);
			string[] MaskArray = splitString(mask);

			ManagementBaseObject objNewIP    = null;
			ManagementBaseObject objSetIP    = null;

			Trace.WriteLineIf(Verbose, "Setting static IP to : " + ip);
			Trace.WriteLineIf(Verbose, "Setting static Netmask to : " + mask);

			objNewIP = mo.GetMethodParameters("EnableStatic");
			objNewIP["IPAddress"]        = IpArray;
			objNewIP["SubnetMask"]       = MaskArray;
			objSetIP = mo.InvokeMethod("EnableStatic", objNewIP, null);
			Trace.WriteLineIf(Verbose, "Return Code : " + objSetIP["ReturnValue"].ToString());
		}

		private void setIp(string ip)
		{
			string[] IpArray  = splitString(ip);
			
			ManagementBaseObject objNewIP    = null;
			ManagementBaseObject objSetIP    = null;
			
			Trace.WriteLineIf(Verbose, "Setting static IP to : " + ip);
			objNewIP = mo.GetMethodParameters("EnableStatic");
			objNewIP["IPAddress"]        = IpArray;
			// The mask comes from the properties held in mo, i.e. those loaded by the last Get,
			// and is passed as the whole current mask array.
			objNewIP["SubnetMask"]       = this.getMask();
			objSetIP = mo.InvokeMethod("EnableStatic", objNewIP, null);
			Trace.WriteLineIf(Verbose, "Return Code : " + objSetIP["ReturnValue"].ToString());
		}

		private void setMask(string mask)
		{
			string[] MaskArray    = splitString(mask);
			
			ManagementBaseObject objNewMask  = null;
			ManagementBaseObject objSetMask  = null;

			Trace.WriteLineIf(Verbose, "Setting static Netmask to : " + mask);
			objNewMask = mo.GetMethodParameters("EnableStatic");
			// Keeps the current addresses so only the masks change; each address still needs a
			// mask at the same position in the two arrays.
			objNewMask["IPAddress"]      = this.getIp();
			objNewMask["SubnetMask"]     = MaskArray;
			objSetMask = mo.InvokeMethod("EnableStatic", objNewMask, null);
			Trace.WriteLineIf(Verbose, "Return Code : " + objSetMask["ReturnValue"].ToString());
		}

		private string[] getMask()
		{	
			return (string[])(mo["IPSubnet"]);
		}

		private string[] getIp()
		{
			return (string[])(mo["IPAddress"]);
		}

		private string[] splitString(string str)
		{
			// Spaces are removed before splitting, so "a, b" and "a,b" give the same two entries;
			// an empty string yields a one-element array holding "".
			str = str.Replace(" ", "");
			return str.Split(',');
		}

		private void setIPDhcp()
		{
			ManagementBaseObject objNewDHCP    = null;
			ManagementBaseObject objSetDHCP    = null;

			// EnableDHCP is invoked with the parameter object as returned, with nothing filled in.
			objNewDHCP     = mo.GetMethodParameters("EnableDHCP");
			objSetDHCP     = mo.InvokeMethod("EnableDHCP", objNewDHCP, null);
			Trace.WriteLineIf(Verbose, "Return Code : " + objSetDHCP["ReturnValue"].ToString());
		}
		
		private void setDnsDhcp()
		{
			ManagementBaseObject objNewDNS     = null;
			ManagementBaseObject objSetDNS     = null;
			
			// SetDNSServerSearchOrder is called with DNSServerSearchOrder left unset, unlike
			// SetDnsServer which fills it with the parsed list.
			objNewDNS  = mo.GetMethodParameters("SetDNSServerSearchOrder");
			objSetDNS  = mo.InvokeMethod("SetDNSServerSearchOrder", objNewDNS, null);
			Trace.WriteLineIf(Verbose, "Return Code : " + objSetDNS["ReturnValue"].ToString());
		}

		/// <summary>
		/// best effort attempt to format a string so that it fits on the console. splits
		/// the incoming string and pads each line before resending to the consoleq.
		/// </summary>
		public static Queue FormatStringForConsole(string str)
		{
			// Target width in characters for each queued line.
			int charPerLine = 60;
			string[] words = str.Split(' ');
			Queue q        = new Queue();
			int i          = 0;
			int j          = 0;
			StringBuilder sb = new StringBuilder();

			for (i=0; i < words.Length; i++)
			{
				// The current line is flushed when the next word would push the running count past
				// 60, and that word starts the new line.
				if ((j + words[i].Length) > charPerLine)
				{
					q.Enqueue(sb.ToString().Trim());
					j=0;
					sb = new StringBuilder();
				}

				// j sums word lengths only, not the separating spaces, so six 10-letter words
				// reach j = 60 and still share one line, which is 65 characters after trimming.
				j += words[i].Length;
				sb.Append(words[i]);
				sb.Append(" ");
			}

			//throw whatever is left over on the queue
			q.Enqueue(sb.ToString().Trim());
			// The final partial line is always enqueued, so the queue holds at least one entry
			// even for an empty input.
			return q;
		}

	}
}
