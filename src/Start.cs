using System;

namespace Velvifen.Tools.ChangeIP
{
	public class Start
	{
		static void Main(string[] args)
		{
			try 
			{
				CommandLine arguments = new CommandLine();

				//show usage
				if (args.Length == 0)
				{
					Console.WriteLine(arguments.GetUsage());
					return;
				}

				//show errors if there are any. Otherwise start up the app!
				if (arguments.ParseAndContinue(args) == false)
					return;

				//handle command line options
				IPConfig ipConfig = new IPConfig();
				
				if (arguments.man)
					ipConfig.ShowManual();
				if (arguments.doc)
				{
					System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("http://www.toolmaker.example/ChangeIP/Docs/") { UseShellExecute = true });
					return;
				}

				if (arguments.t)
					ipConfig.Verbose = true;

				// An interface number must be given before any show, set or dump action.
				// Convert.ToInt32 throws on non-numeric text, and the catch below reports it.
				if (arguments.InterfaceNumber != string.Empty)
				{
					ipConfig.InterfaceNumber = Convert.ToInt32(arguments.InterfaceNumber);

					//show interface details
					if (arguments.s)
					{
						//dont run all the setting if were just showing info.
						ipConfig.ShowInterfaceInfo();
						return;
					}
					
					//set ip and subnet mask
					if (arguments.Ip != string.Empty | arguments.Mask != string.Empty)
						ipConfig.SetAddress(arguments.Ip, arguments.Mask);

					//set dns server
					if (arguments.Dns != string.Empty)
						ipConfig.SetDnsServer(arguments.Dns);

					//set gateway
					if (arguments.Gateway != string.Empty)
						ipConfig.SetGateway(arguments.Gateway);

					//set dhcp
					if (arguments.dhcp)
						ipConfig.SetDhcp(IPConfig.DhcpLevel.Full);
					else if (arguments.dhcpip)
						ipConfig.SetDhcp(IPConfig.DhcpLevel.IPAddress);
					else if (arguments.dhcpdns)
						ipConfig.SetDhcp(IPConfig.DhcpLevel.Dns);

					//create changeip command and write it to file
					if (arguments.dump != string.Empty)
					{
						ipConfig.DumpConfig(arguments.dump);
						Console.WriteLine("Config dumped to: {0}", arguments.dump);
						return;
					}
					
					//show all the new stuff
					ipConfig.ShowInterfaceInfoShort();
				}
				//show installed and enabled interfaces
				else
				{
					if (arguments.s)
						ipConfig.ShowInterfaces();
				}
			}
			catch (Exception e) 
			{
				Console.WriteLine("Error!!!\n{0}", e.Message);
			}
		}
	}
}
