/*
 * Runs the report: gathers candidate server names from Active Directory, keeps those that pass the
 * WMI license server check, and builds a TSLicenseServer for each one, which queries its details
 * when constructed. It then prints a summary or a detailed report, returning 1 for a bad argument
 * and 0 otherwise.
 */
using System;

using System.Management;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Collections;


namespace LicenseServerReport
{
	class Program
    {
        /// <summary>
        /// Sizes every per-version CAL count array; indices 0, 1 and 2 hold the 2000, 2003 and 2008
        /// counts.
        /// </summary>
        public const int OSCOUNT = 3;

		static int Main(string[] args)
		{
            ArrayList list_LS_netbios            = new ArrayList();

			ArrayList list_LS_netbios_installed  = new ArrayList();

            ArrayList LicenseServerInformation   = new ArrayList();
			
			string ReportType = "Summary";
			
			if (args.Length > 0)
			{
				// The lowered argument must contain "summary" or "detail"; e.g. "DetailReport"
				// passes, while "full" prints the usage text.
				if (! (args[0].ToLower(new System.Globalization.CultureInfo("en-US")).Contains("Summary".ToLower(new System.Globalization.CultureInfo("en-US"))) 
                        || args[0].ToLower(new System.Globalization.CultureInfo("en-US")).Contains("Detail".ToLower(new System.Globalization.CultureInfo("en-US")))))
				{
					Console.WriteLine("Invalid Output");
					Console.WriteLine("Usage ");
					Console.WriteLine("    LicenseServerReport.Exe [Summary | Detail]");
					return 1;
				}

				ReportType = args[0];
			}

            // Get all the machines acting as License Servers in forest
            HelperClass.GetAllLicenseServersInForest(list_LS_netbios);

            // Check if Terminal Server License is installed on these servers
            foreach (string ls in list_LS_netbios)
            {
                if (HelperClass.IsLicenseServerInstalled(ls))
                    list_LS_netbios_installed.Add(ls);
            }

            foreach (string ls_netbios in list_LS_netbios_installed)
            {
                LicenseServerInformation.Add(new TSLicenseServer(ls_netbios));
            }

            // Lowered here because the printer matches a lowercase "detail", while ReportType
            // keeps the argument's original case.
            HelperClass.PrintLicenseServerReport(ReportType.ToLower(new System.Globalization.CultureInfo("en-US")), LicenseServerInformation);
            return 0;
		}
    }
}
