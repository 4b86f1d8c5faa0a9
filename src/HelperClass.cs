using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices;
using System.Management;
using System.Collections;

namespace LicenseServerReport
{
    class HelperClass
    {
        /// <summary>
        /// Fills LSList with lower-case NetBIOS names: every domain controller in the forest, every
        /// enterprise license server published in the directory, and the local machine. The list
        /// ends sorted and has no duplicates added from the directory or local steps.
        /// </summary>
        public static void GetAllLicenseServersInForest(ArrayList LSList)
        {
            Forest currentForest = null;

            try
            {
                currentForest = Forest.GetCurrentForest();
            }
            catch (ActiveDirectoryOperationException e)
            {
                Console.WriteLine("Error: {0}", e.Message);
                // Without a forest the tool cannot continue, so the whole process exits with code
                // 1.
                Environment.Exit(1);
            }

            foreach (Domain dom in currentForest.Domains)
            {
                foreach (DomainController dc in dom.DomainControllers)
                {
                    // Names are lower-cased with a fixed culture so that comparison and
                    // BinarySearch below behave the same on every machine.
                    LSList.Add(GetNetBiosMachineName(dc.Name).ToLower(new System.Globalization.CultureInfo("en-US")));
                }
            }
            
            // BinarySearch is only meaningful on a sorted list, so the list is sorted before any
            // lookup.
            LSList.Sort();

            // Get The License Server list from AD database
            // We need to perform sorting here to be able to allow binarysearch to 
            // check if LS is already there in the LSList
            
            //http://msdn2.microsoft.com/en-us/library/system.collections.arraylist.binarysearch.aspx
            // If value is not found and value is less than one or more elements in the array, the negative
            // number returned is the bitwise complement of the index of the first element that is larger than value. 
            // If value is not found and value is greater than any of the elements in the array, 
            // the negative number returned is the bitwise complement of (the index of the last element plus 1).
            // If value is not found and there are multiple elements in the array with the same value, 
            // the method returns a non-negative number, but it is not guaranteed to be the first occurrence of value. 
            // If the value is found in some other manner and there are multiple elements in the
            // array with the same value, the method returns a non-negative number
            // but it is not guaranteed to be the first occurrence of value.    
            using DirectoryEntry rootDSE      = new DirectoryEntry("LDAP://RootDSE");
            // Enterprise license servers are published in the configuration partition, so the
            // search starts at its root.
            using DirectoryEntry TsDEntConfig = new DirectoryEntry("LDAP://" + rootDSE.Properties["configurationNamingContext"].Value);
            using DirectorySearcher mySearcher = new DirectorySearcher(TsDEntConfig);
            mySearcher.Filter = (@"(CN=TS-Enterprise-License-Server)");

            using SearchResultCollection results = mySearcher.FindAll();
            foreach (SearchResult result in results)
            {
                using DirectoryEntry LicenseServerEntry = new DirectoryEntry(result.Path);


                // siteServer can hold several values. Each value is a distinguished name of a
                // server object.
                int valuecount = LicenseServerEntry.Properties["siteServer"].Count;
                object[] values = new object[valuecount];
                LicenseServerEntry.Properties["siteServer"].CopyTo(values, 0);

                foreach (object o in values)
                {
                    using DirectoryEntry SiteServerEntry = new DirectoryEntry("LDAP://" + o.ToString());

                    if (SiteServerEntry != null)
                    {
                        // A negative result means the name is not yet in the list.
                        if ((LSList.BinarySearch(GetNetBiosMachineName(SiteServerEntry.Properties["dNSHostName"].Value.ToString().ToLower(new System.Globalization.CultureInfo("en-US"))))) < 0)
                        {
                            LSList.Add(GetNetBiosMachineName(SiteServerEntry.Properties["dNSHostName"].Value.ToString().ToLower(new System.Globalization.CultureInfo("en-US"))));
                            // The list is sorted again after each add so the next BinarySearch
                            // stays correct.
                            LSList.Sort();
                        }
                    }
                }
            }

            // We also need to check on LocalMachine, since LocalMachine License server is not reported as a valid License Server from
            // enterprise-Server list in Active Directory, http://msdn2.microsoft.com/en-us/library/aa381292.aspx
            if ((LSList.BinarySearch(Environment.MachineName.ToLower(new System.Globalization.CultureInfo("en-US")))) < 0)
            {
                LSList.Add(Environment.MachineName.ToLower(new System.Globalization.CultureInfo("en-US")));
                LSList.Sort();
            }

            return;
        }
        /// <summary>
        /// Returns the text before the first dot: "ls01.corp.example" gives "ls01". A name without
        /// a dot is returned whole.
        /// </summary>
        public static string GetNetBiosMachineName(string FullMachineName)
        {
            string[] NetBiosDNName = FullMachineName.Split('.');
            return NetBiosDNName[0];
        }
        /// <summary>
        /// Returns true only if connecting and binding to Win32_TSLicenseServer on the machine both
        /// succeed. Any failure is printed and counted as not installed.
        /// </summary>
        public static bool IsLicenseServerInstalled(string MachineName)
        {
            try
            {
                // Object initialization			
                ConnectionOptions connOptions    = new ConnectionOptions();
                ManagementPath GetTSLicenseServer =new ManagementPath();

                // Set the property of object
                connOptions.Impersonation        = ImpersonationLevel.Impersonate;
                connOptions.EnablePrivileges     = true;
                connOptions.Authentication = AuthenticationLevel.Packet;
                GetTSLicenseServer.Server 	     = MachineName;
                GetTSLicenseServer.NamespacePath = "\\root\\CIMV2"; 
                GetTSLicenseServer.RelativePath  = "Win32_TSLicenseServer";
				
                ManagementScope TsManagementScope = new ManagementScope(GetTSLicenseServer, connOptions);
                TsManagementScope.Connect();  

                // Binding the class object with Get() is the actual check. An exception here leads to false.
                ManagementClass mc =    new ManagementClass(GetTSLicenseServer);
                mc.Get();
                // If License Server is not installed, Get() will raise an exception, Will be caught by the catch below
                // otherwise IsLicenserServerInstalled = true

                return true;
            }
            catch (ManagementException e)
            {
                Console.WriteLine("Unable to verify if License Server is installed on {0}", MachineName);
                Console.WriteLine("Got Following Error : {0}", e.Message);
                return false;
            }
            catch (Exception e)
            {
                Console.WriteLine("Unable to verify if License Server is installed on {0}", MachineName);
                Console.WriteLine("Following Exception returned {0}", e.Message);
                return false;
            }
        }
        /// <summary>
        /// Prints each server's counts, adds them into forest-wide totals, then prints the totals.
        /// ReportType is expected in lower case.
        /// </summary>
        public static void PrintLicenseServerReport(string ReportType, ArrayList LicenseServerArray)
        {
              
            int[] TotalPerUserTSCALIssued    = new int[Program.OSCOUNT];
            int[] TotalPerDeviceTSCALIssued  = new int[Program.OSCOUNT];
            int[] TotalPerUserTSCALInstalled = new int[Program.OSCOUNT];
            int[] TotalPerDeviceTSCALInstalled = new int[Program.OSCOUNT];

            // With no servers, nothing but this message is printed and no summary is shown.
            if (LicenseServerArray.Count == 0)
            {
                Console.WriteLine("There are no License Server");
                return;
            }

            foreach (TSLicenseServer ls in LicenseServerArray)
            {
                Console.WriteLine("\nLicense Server: {0}", ls.Name.ToUpper(new System.Globalization.CultureInfo("en-US")));
                Console.WriteLine("   Scope: {0}", ls.Scope.ToUpper(new System.Globalization.CultureInfo("en-US")));

                Console.WriteLine("\n   Per User TS CAL Information:");
                
                Console.WriteLine("        Windows Server 2000:");
                // The per-user 2000 count is passed but never shown.
                Console.WriteLine("           Not Supported", ls.PerUserTSCALInstalled[0]);

                Console.WriteLine("        Windows Server 2003:");
                Console.WriteLine("           Installed: {0}    Tracking not supported", ls.PerUserTSCALInstalled[1]);
                
                Console.WriteLine("        Windows Server 2008:");
                // Available is installed minus issued. For example, 50 installed and 12 issued
                // gives 38. It can be negative when more are issued than installed.
                Console.WriteLine("           Installed: {0}    Issued:{1}  Available:{2}", ls.PerUserTSCALInstalled[2], ls.PerUserTSCALIssued[2], (ls.PerUserTSCALInstalled[2] - ls.PerUserTSCALIssued[2]));

                // Any report type containing "detail" also lists each issued CAL.
                if (ReportType.Contains("detail"))
                {
                    // Print the List of CALs issued
                    Console.WriteLine("\n   Per User Issued CALs details:");
                    if (ls.PerUserTSCAL.Count == 0)
                        Console.WriteLine("         No Per User CAL Issued");

                    foreach (TSCAL aCAL in ls.PerUserTSCAL)
                    {
                        Console.WriteLine("               User Name: {0}      OS Version:{1}      ExpiryDate:{2}", aCAL.ClientName, aCAL.OSVersion, aCAL.ExpiryDate);
                    }
                }
                #region _PER_DEVICE_CAL_INFORMATION_

                Console.WriteLine("\n   Per Device TS CAL Information:");

                Console.WriteLine("        Windows Server 2000:");
                Console.WriteLine("           Installed: {0}    Issued:{1}  Available:{2}", ls.PerDeviceTSCALInstalled[0], ls.PerDeviceTSCALIssued[0], (ls.PerDeviceTSCALInstalled[0] - ls.PerDeviceTSCALIssued[0]));

                Console.WriteLine("        Windows Server 2003:");
                Console.WriteLine("           Installed: {0}    Issued:{1}  Available:{2}", ls.PerDeviceTSCALInstalled[1], ls.PerDeviceTSCALIssued[1], (ls.PerDeviceTSCALInstalled[1] - ls.PerDeviceTSCALIssued[1]));

                Console.WriteLine("        Windows Server 2008:");
                Console.WriteLine("           Installed: {0}    Issued:{1}  Available:{2}", ls.PerDeviceTSCALInstalled[2], ls.PerDeviceTSCALIssued[2], (ls.PerDeviceTSCALInstalled[2] - ls.PerDeviceTSCALIssued[2]));


                if (ReportType.Contains("detail"))
                {
                    // Print the List of CALs issued
                    Console.WriteLine("\n   Per Device Issued CALs details:");
                    if (ls.PerDeviceTSCAL.Count == 0)
                        Console.WriteLine("         No Per Device CAL Issued");

                    foreach (TSCAL aCAL in ls.PerDeviceTSCAL)
                    {
                        Console.WriteLine("               Machine Name: {0}      OS Version:{1}      ExpiryDate:{2}", aCAL.ClientName, aCAL.OSVersion, aCAL.ExpiryDate);
                    }
                }
                #endregion

                Console.WriteLine("----------------------------------------------------------------------------------------------------------------------");
                // Totals are summed slot by slot, so the summary keeps the same 2000, 2003, 2008
                // layout.
                for (int i = 0; i < Program.OSCOUNT; i++)
                {
                    TotalPerDeviceTSCALInstalled[i] += ls.PerDeviceTSCALInstalled[i];
                    TotalPerDeviceTSCALIssued[i] += ls.PerDeviceTSCALIssued[i];
                    
                    TotalPerUserTSCALInstalled[i] += ls.PerUserTSCALInstalled[i];
                    TotalPerUserTSCALIssued[i] += ls.PerUserTSCALIssued[i];
                }
            }

            Console.WriteLine("------------------------------------------------------------------------------------------------------------------------");

            #region __________SUMMARY_______________
            Console.WriteLine("\nSUMMARY OF ALL LICENSE SERVER\n");
            
            Console.WriteLine("   Per User TS CAL Information:");
            
            Console.WriteLine("       Windows Server 2000");
            Console.WriteLine("         Not Supported ");

            Console.WriteLine("       Windows Server 2003");
            Console.WriteLine("         Installed: {0}  Tracking not supported", TotalPerUserTSCALInstalled[1]);
            
            Console.WriteLine("       Windows Server 2008");
            Console.WriteLine("         Installed: {0}  Issued: {1} Available: {2}", TotalPerUserTSCALInstalled[2], TotalPerUserTSCALIssued[2], (TotalPerUserTSCALInstalled[2] - TotalPerUserTSCALIssued[2]));

            Console.WriteLine("");
            
            Console.WriteLine("   Per Device TS CAL Information:");
            
            Console.WriteLine("       Windows Server 2000");
            Console.WriteLine("               Installed: {0}  Issued: {1}     Available: {2}", TotalPerDeviceTSCALInstalled[0], TotalPerDeviceTSCALIssued[0], (TotalPerDeviceTSCALInstalled[0] - TotalPerDeviceTSCALIssued[0]));
            
            Console.WriteLine("       Windows Server 2003");
            Console.WriteLine("               Installed: {0}  Issued: {1}     Available: {2}", TotalPerDeviceTSCALInstalled[1], TotalPerDeviceTSCALIssued[1], (TotalPerDeviceTSCALInstalled[1] - TotalPerDeviceTSCALIssued[1]));

            Console.WriteLine("       Windows Server 2008");
            Console.WriteLine("               Installed: {0}  Issued: {1}     Available: {2}", TotalPerDeviceTSCALInstalled[2], TotalPerDeviceTSCALIssued[2], (TotalPerDeviceTSCALInstalled[2] - TotalPerDeviceTSCALIssued[2]));
            
            Console.WriteLine("------------------------------------------------------------------------------------------------------------------------");
            #endregion
        }
    }
}
