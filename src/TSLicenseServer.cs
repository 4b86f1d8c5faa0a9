using System;
using System.Collections.Generic;
using System.Management;
using System.Collections;

namespace LicenseServerReport
{
	/// <summary>
	/// One license held by a client, as read from a license server. ExpiryDate is DateTime.MinValue
	/// when the source date could not be parsed.
	/// </summary>
	class TSCAL
	{
		
        // ClientName can be anything, MachineName, UserName etc based on the scenario
		public string ClientName;		
		
        // CalType can be per    device    or    Per User 
		public string CALType;			

        // OSVersion will be 
        //                  Microsoft Windows Server 2008
        //                  Microsoft Windows Server 2003
        //                  Microsoft Windows Server 2000 
		public string OSVersion;		

        // Will indicate the Expiry date of the CAL 
		public DateTime ExpiryDate;

		/// <summary>
		/// Stores the values exactly as given. OS may be null for per-device licenses whose key
		/// pack was not found.
		/// </summary>
		public TSCAL(string Name, string Type, string OS, DateTime Expiry)
		{
			ClientName = Name;
			CALType    = Type;
			OSVersion  = OS;
			ExpiryDate = Expiry;
		}
	}

	/// <summary>
	/// Holds what one license server reports. All querying is done in the constructor, so a new
	/// instance is already filled in or partly filled in after failures.
	/// </summary>
	class TSLicenseServer
	{
        // Will contain Name of the License server 
		public string Name;						

        // it can have two values , 
        // Domain - if the License Server is only to serve one domain
        // Forest - if the License Server can serve all the domains in the forest
		public string Scope;
        
        // The Queue will contain the Per User TS CAL        details 
		public Queue PerUserTSCAL;				

        // The Queue will contain Per Device TS CAL details
		public Queue PerDeviceTSCAL;				

        // No of Per User TS CAL Issued in following format
        // Index 0 - Windows Server 2000 License
        // Index 1 - Windows Server 2003 License
        // Index 2 - Windows Server 2008 License
		public int[] PerUserTSCALIssued;		
		
        // No of Per Device TS CAL Issued in following format
        // Index 0 - Windows Server 2000 License
        // Index 1 - Windows Server 2003 License
        // Index 2 - Windows Server 2008 License
		public int[] PerDeviceTSCALIssued;		

        // No of Per User TS CAL Installed in following format
        // Index 0 - Windows Server 2000 License
        // Index 1 - Windows Server 2003 License
        // Index 2 - Windows Server 2008 License
		public int[] PerUserTSCALInstalled;		

        // No of Per Device TS CAL Installed in following format
        // Index 0 - Windows Server 2000 License
        // Index 1 - Windows Server 2003 License
        // Index 2 - Windows Server 2008 License
		public int[] PerDeviceTSCALInstalled;	
		
		/// <summary>
		/// Each count array has Program.OSCOUNT slots: 0 for 2000, 1 for 2003 and 2 for 2008. The
		/// arrays and queues are created before the queries run, so printing never sees null
		/// collections even if every query fails.
		/// </summary>
		public TSLicenseServer(string LicenseServerName)
		{
            this.Name = LicenseServerName;
			this.PerDeviceTSCAL = new Queue();
			this.PerUserTSCAL = new Queue();

			this.PerDeviceTSCALIssued    = new int[Program.OSCOUNT];
			this.PerDeviceTSCALInstalled = new int[Program.OSCOUNT];
			this.PerUserTSCALIssued      = new int[Program.OSCOUNT];
			this.PerUserTSCALInstalled   = new int[Program.OSCOUNT];
			 
			this.GetTSLicenseServerDetails();
		}
	
		private void GetTSLicenseServerDetails()
		{
			// Each step opens its own connection and has its own try/catch, so a failure in one
			// step is printed and the later steps still run. Scope stays null if the first step
			// finds nothing or fails.
			this.GetLicenseServerStatus();
			this.GetTSCALDetails();
			this.GetPerDeviceCALIssuedDetails();
			this.GetPerUserCALIssuedDetails();
		}
		private void GetPerUserCALIssuedDetails()
		{
			try
			{
				// Object initialization
				ConnectionOptions connOptions 		  	    = new ConnectionOptions();
				ManagementPath    GetPerUserCALIssuedDetail = new ManagementPath();

				// Set the property of object
				connOptions.Impersonation  					= ImpersonationLevel.Impersonate;
				// Impersonation, enabled privileges and packet-level authentication are set the
				// same way for every remote WMI connection in this tool.
				connOptions.EnablePrivileges 				= true;
                connOptions.Authentication = AuthenticationLevel.Packet;
				GetPerUserCALIssuedDetail.Server 		  = this.Name;
				GetPerUserCALIssuedDetail.NamespacePath   = "\\root\\CIMV2";
				GetPerUserCALIssuedDetail.RelativePath    = "Win32_TSLicenseReport";

				ManagementScope TsManagementScope         = new ManagementScope(GetPerUserCALIssuedDetail, connOptions);
				TsManagementScope.Connect();  

				ManagementClass mc = new ManagementClass(GetPerUserCALIssuedDetail);            	
	
				ManagementBaseObject inParams = mc.GetMethodParameters("GenerateReport");
				// ScopeType 3 with a null ScopeValue asks GenerateReport for a report that is not
				// narrowed to one server value.
				inParams["ScopeType"]   = 3;
				
				// No need to pass the value for 	        servername
				inParams["ScopeValue"]  = null;         
				
				ManagementBaseObject outParams  = mc.InvokeMethod("GenerateReport", inParams, null);
				
				// The report is created on the server and then looked up by this file name.
				string ReportFileName = (string)outParams["FileName"];
 
				// Single quotes in the file name are escaped so they cannot end the WQL string
				// literal early.
				ObjectQuery WQLQuery = new ObjectQuery("Select * FROM Win32_TSLicenseReport Where FileName = '" + (ReportFileName == null ? null : ReportFileName.Replace("'", "\\'")) + "'");
				ManagementObjectSearcher query1 = new ManagementObjectSearcher(TsManagementScope, WQLQuery);  
																		
				foreach (ManagementObject licenseReport in query1.Get())
				{
					int NoOfLicensesIssued = Convert.ToInt32(licenseReport["LicenseUsageCount"], new System.Globalization.NumberFormatInfo());
					
					// Per-user issued counts are added only to slot 2, the 2008 slot. The 2000 and
					// 2003 per-user slots are never filled by this method.
					this.PerUserTSCALIssued[2] += NoOfLicensesIssued;
			
					// The usage count is added before this check, so a zero count still leaves the
					// total unchanged. The per-entry fetch is skipped when nothing was issued.
					if (NoOfLicensesIssued <= 0)
						// There are No Licenses available break from the loop
						break;
			
					// Get the detail of each of the license issued
					inParams  = licenseReport.GetMethodParameters("FetchReportEntries");
					// StartIndex 0 and Count 0 are passed as they stand. The loop below takes its
					// bound from the Count the method returns, not from these inputs.
					inParams["StartIndex"]  = 0;
					inParams["Count"] 	   = 0;
					outParams  = licenseReport.InvokeMethod("FetchReportEntries", inParams, null);

					ManagementBaseObject[] Details = (ManagementBaseObject[])outParams["ReportEntries"];

					// The bound is the returned Count. Details must hold at least that many
					// entries.
					for (int k = 0; k < (UInt32)outParams["Count"]; k++)
					{
						DateTime Expirydate = this.ConvertWMIDateToCDate((Details[k].Properties["ExpirationDate"].Value).ToString());

                        PerUserTSCAL.Enqueue(new TSCAL(Details[k].Properties["User"].Value.ToString(), "Per User", Details[k].Properties["ProductVersion"].Value.ToString(), Expirydate));
					}
			
					// There will be only one element in the collection, we will exit from the loop
					break;
				}
			}
			catch (ManagementException e)
			{
				Console.WriteLine("Unexpected Error Occured while connecting to {0} TS License Server", Name);
				Console.WriteLine("Following Exception returned {0}", e.Message);
			}
			catch (Exception e)
			{
				Console.WriteLine("Unexpected Error Occured while connecting to {0} TS License Server", Name);
				Console.WriteLine("Following Exception returned {0}", e.Message);
			}
		}

		/// <summary>
		/// Convert the WMI date of format YYYYMMDDHHMMSS.MMMMMMsUUU to .Net DateTime Format
		/// Ex of a WMI date "20041102134303.549140+000"
		/// </summary>
		private DateTime ConvertWMIDateToCDate(string wmiDate)
		{
			// DateTime.MinValue is returned for null, for input with no dot and for input with the
			// wrong length.
			DateTime d = DateTime.MinValue;

			if (wmiDate != null)
				if (wmiDate.IndexOf('.') != -1)
				{
					// Keeps the text up to three digits past the dot. For example,
					// "20041102134303.549140+000" becomes "20041102134303.549".
					string temp = wmiDate.Substring(0, wmiDate.IndexOf('.') + 4);

					// Verify that Converted Date String is Valis with proper components
					if (temp.Length == 18)
					{
						int year   = Convert.ToInt32(temp.Substring(0, 4), new System.Globalization.NumberFormatInfo());
						int month  = Convert.ToInt32(temp.Substring(4, 2), new System.Globalization.NumberFormatInfo());
						int day  = Convert.ToInt32(temp.Substring(6, 2), new System.Globalization.NumberFormatInfo());
						int hour = Convert.ToInt32(temp.Substring(8, 2), new System.Globalization.NumberFormatInfo());
						int min  = Convert.ToInt32(temp.Substring(10, 2), new System.Globalization.NumberFormatInfo());
						int sec  = Convert.ToInt32(temp.Substring(12, 2), new System.Globalization.NumberFormatInfo());
						// The three fraction digits are used as milliseconds; in the example above
						// this gives 549.
						int ms   = Convert.ToInt32(temp.Substring(15, 3), new System.Globalization.NumberFormatInfo());

						d = new DateTime(year, month, day, hour, min, sec, ms);
					}
				}
			return d;
		}
		
		private void GetTSCALDetails()
		{
			try
			{
				System.Globalization.NumberFormatInfo LocalNumberFormat = new System.Globalization.NumberFormatInfo();
				
				// Object initialization			
				ConnectionOptions connOptions         = new ConnectionOptions();
				ManagementPath    GetTSLicenseServer  = new ManagementPath();
				
				// Set the property of object
				connOptions.Impersonation             = ImpersonationLevel.Impersonate;
				connOptions.EnablePrivileges          = true;
                connOptions.Authentication = AuthenticationLevel.Packet;
				GetTSLicenseServer.Server 	          = this.Name;
				GetTSLicenseServer.NamespacePath      = "\\root\\CIMV2"; 
												
				ManagementScope TsManagementScope     = new ManagementScope(GetTSLicenseServer, connOptions);
				TsManagementScope.Connect();  

				// Only key packs of types 1, 2, 3 and 5 are counted as installed.
				ObjectQuery WQLQuery                  = new ObjectQuery("SELECT * FROM Win32_TSLicenseKeyPack WHERE KeyPackType=1 OR KeyPackType=2 OR KeyPackType=3 OR KeyPackType=5");
				ManagementObjectSearcher query1       = new ManagementObjectSearcher(TsManagementScope, WQLQuery);
				// With no matching key packs, the installed counts stay at zero.
				if (query1.Get().Count == 0)
					return;
					
				// The Cal's will be Insatlled in 3 cataegories
				// one for Windows Server 2000
				// one for Windows Server 2003
				// one for Windows Server 2008
												 
				foreach (ManagementObject CALObjects in query1.Get())
				{
					// ProductType 1 is counted as per user and 0 as per device. Any other value is
					// skipped.
					int ProductType = Convert.ToInt32(CALObjects.Properties["ProductType"].Value.ToString(), LocalNumberFormat);
					if (ProductType == 1)
					{
						// CAL for Per User
						if ((CALObjects.Properties["ProductVersion"].Value.ToString()).Contains("2000"))
							this.PerUserTSCALInstalled[0] += Convert.ToInt32(CALObjects.Properties["TotalLicenses"].Value.ToString(), LocalNumberFormat);
						else if ((CALObjects.Properties["ProductVersion"].Value.ToString()).Contains("2003"))
							this.PerUserTSCALInstalled[1] += Convert.ToInt32(CALObjects.Properties["TotalLicenses"].Value.ToString(), LocalNumberFormat);
						else if ((CALObjects.Properties["ProductVersion"].Value.ToString()).Contains("2008"))
							this.PerUserTSCALInstalled[2] += Convert.ToInt32(CALObjects.Properties["TotalLicenses"].Value.ToString(), LocalNumberFormat);
					}
					else if (ProductType == 0)
					{						
						// CAL for Per Machine
						if ((CALObjects.Properties["ProductVersion"].Value.ToString()).Contains("2000"))
							this.PerDeviceTSCALInstalled[0] += Convert.ToInt32(CALObjects.Properties["TotalLicenses"].Value.ToString(), LocalNumberFormat);
						else if ((CALObjects.Properties["ProductVersion"].Value.ToString()).Contains("2003"))
							this.PerDeviceTSCALInstalled[1] += Convert.ToInt32(CALObjects.Properties["TotalLicenses"].Value.ToString(), LocalNumberFormat);
						else if ((CALObjects.Properties["ProductVersion"].Value.ToString()).Contains("2008"))
							this.PerDeviceTSCALInstalled[2] += Convert.ToInt32(CALObjects.Properties["TotalLicenses"].Value.ToString(), LocalNumberFormat);
					}
				}
			}
			catch (ManagementException e)
			{
				// InvalidQuery is taken to mean the server has no CAL data. The method returns
				// without printing anything, leaving the counts at zero.
				if (e.ErrorCode == ManagementStatus.InvalidQuery)
					// If No Cal is installed on this License Server, then return here without any logs
                    return;

                Console.WriteLine("Unexpected Error Occured while connecting to {0} TS License Server; Not able to get TS CAL info ", Name);
                Console.WriteLine("Following Exception returned {0}", e.Message);

                return;
			}
			catch (Exception e)
			{
				Console.WriteLine("Unexpected Error Occured while connecting to {0} TS License Server; Not able to get TS CAL info", Name);
				Console.WriteLine("Following Exception returned {0}", e.Message);
			}
		}
		private void GetPerDeviceCALIssuedDetails()
		{
			try
			{
				// Object initialization			
				ConnectionOptions connOptions        = new ConnectionOptions();
				ManagementPath    GetTSLicenseServer = new ManagementPath();
				
				// Set the property of object
				connOptions.Impersonation            = ImpersonationLevel.Impersonate;
                connOptions.Authentication = AuthenticationLevel.Packet;
				connOptions.EnablePrivileges         = true;
				GetTSLicenseServer.Server 	         = Name;
				GetTSLicenseServer.NamespacePath     = "\\root\\CIMV2"; 
												
				ManagementScope TsManagementScope    = new ManagementScope(GetTSLicenseServer, connOptions);
				TsManagementScope.Connect();  

				System.Globalization.NumberFormatInfo LocalNumberFormat = new System.Globalization.NumberFormatInfo();

				// Only issued licenses with LicenseStatus 2 are listed.
				ObjectQuery WQLIssuedCal             = new ObjectQuery("SELECT * FROM Win32_TSIssuedLicense WHERE LicenseStatus=2");
				
				// Issued CALs are only 3 types
                // Microsoft Windows Server 2000
                // Microsoft Windows Server 2003
                // Microsoft Windows Server 2008
				ManagementObjectSearcher query1a     = new ManagementObjectSearcher(TsManagementScope, WQLIssuedCal);  
				
				// No Cals are issued,return from here
                if (query1a.Get().Count == 0)
                    return;
				
				foreach (ManagementObject ElIssuedCAL in query1a.Get())
				{
					// Stays null when no key pack matches the issued license's KeyPackId.
					string OsVersion = null;

					// A second query per issued license looks up the product version of its key
					// pack.
					ObjectQuery DetailCalWQL = new ObjectQuery("SELECT * FROM Win32_TSLicenseKeyPack WHERE KeyPackId='" + Convert.ToInt32(ElIssuedCAL.Properties["KeyPackId"].Value.ToString(), LocalNumberFormat) + "'");
					ManagementObjectSearcher query1b = new ManagementObjectSearcher(TsManagementScope, DetailCalWQL); 					
					foreach (ManagementObject TsCALDetail in query1b.Get())
					{
						// If several key packs match, the last one read sets the version.
						OsVersion = TsCALDetail.Properties["ProductVersion"].Value.ToString();
					}

					// Counted by its key pack's version; with no key pack found it is counted in no slot.
					if (OsVersion != null && OsVersion.Contains("2000"))
						this.PerDeviceTSCALIssued[0]++;
					else if (OsVersion != null && OsVersion.Contains("2003"))
						this.PerDeviceTSCALIssued[1]++;
					else if (OsVersion != null && OsVersion.Contains("2008"))
						this.PerDeviceTSCALIssued[2]++;

					this.PerDeviceTSCAL.Enqueue(new TSCAL(	ElIssuedCAL.Properties["sIssuedToComputer"].Value.ToString(),
															"Per Device",
															OsVersion,
															this.ConvertWMIDateToCDate(ElIssuedCAL.Properties["ExpirationDate"].Value.ToString())
														  )
												);
                    
				}
				return;
			}
			catch (ManagementException e)
			{
				if (e.ErrorCode == ManagementStatus.InvalidQuery)
                    // If No Cal is installed on this License Server, then return here without any logs
                    return;

                
                Console.WriteLine("TELLANIX ::: Unexpected Error Occured while connecting to {0} TS License Server; Not able to get TS CAL Per Devce info ", Name);
				Console.WriteLine("Following Exception returned {0}", e.Message);

                return;
			}
			catch (Exception e)
            {
                Console.WriteLine("Unexpected Error Occured while connecting to {0} TS License Server; Not able to get TS CAL Per Devce info", Name);
				Console.WriteLine("Following Exception returned {0}", e.Message);
            }
		}
		
		void GetLicenseServerStatus()
		{
			try
			{
				// Object initialization			
				ConnectionOptions connOptions        = new ConnectionOptions();
				ManagementPath    GetTSLicenseServer = new ManagementPath();
				
				// Set the property of object
				connOptions.Impersonation            = ImpersonationLevel.Impersonate;
				connOptions.EnablePrivileges         = true;
                connOptions.Authentication = AuthenticationLevel.Packet;

				GetTSLicenseServer.Server 	   = this.Name;
				GetTSLicenseServer.NamespacePath = "\\root\\CIMV2"; 
												
				ManagementScope TsManagementScope    = new ManagementScope(GetTSLicenseServer, connOptions);
				TsManagementScope.Connect();  

				ObjectQuery WQLScope                 = new ObjectQuery("SELECT * FROM Win32_TSLicenseServer");
				ManagementObjectSearcher LicenseServerRole = new ManagementObjectSearcher(TsManagementScope, WQLScope);  
				foreach (ManagementObject Element in LicenseServerRole.Get())
				{
					// DomainLS - if License server is only responsible for one domain
					// ForestLS - if License server can issue CALs for any domain in the forest
					int LicenseServerRoleID = Convert.ToInt32(Element.Properties["ServerRole"].Value.ToString(), new System.Globalization.NumberFormatInfo());
					// ServerRole 2 is shown as Forest. Every other value is shown as Domain.
					if (LicenseServerRoleID == 2)
						this.Scope = "Forest";
					else
						this.Scope = "Domain";
					// Only the first Win32_TSLicenseServer instance is read.
					break;
				}
			}
			catch (ManagementException e)
			{
				Console.WriteLine("Unexpected Error Occured while connecting to {0} TS License Server; Not able to get Scope of License Server", Name);
				Console.WriteLine("Following Exception returned {0}", e.Message);
			}
			catch (Exception e)
			{
				Console.WriteLine("Unexpected Error Occured while connecting to {0} TS License Server; Not able to get Scope of License Server", Name);
				Console.WriteLine("Following Exception returned {0}", e.Message);
			}
		}
	}
}
