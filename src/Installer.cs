/*
 * Performs per-user setup and teardown for a Windows application when the .NET installer framework
 * installs or removes it. After install, it writes default settings under the current user's
 * Software key. It records file extensions whose file type has an Explorer print command, stores
 * the capabilities of the default printer, creates a Temp folder beside the assembly and launches
 * aps.exe. Before uninstall it broadcasts a registered window message, and after uninstall it
 * deletes the settings tree and a Run entry. Printer data comes from winspool calls wrapped by
 * PrinterInstallerClass.
 */
namespace APSDotNet
{

	using System.Diagnostics;
	using System.Collections;
	using System.Configuration.Install;
	using System.ComponentModel;
	using System.Runtime.InteropServices;
	using System;
	using System.Text;
	using System.IO;
	using System.Drawing;
	using System.Drawing.Printing;
	using System.Reflection;
	using Microsoft.Win32;

	/// <summary>
	/// RunInstaller(true) lets installer tools that reflect over the assembly find and run this
	/// class; the three handlers wired in InitializeComponent do all the work.
	/// </summary>
	[RunInstaller(true)]
	public class Installer:System.Configuration.Install.Installer
	{

		private System.ComponentModel.Container components = null;
		public Installer()
		{
			// Must run before any install event fires, since it is what attaches the AfterInstall,
			// BeforeUninstall and AfterUninstall handlers.
			InitializeComponent();
		}

		[DllImport("user32.dll", EntryPoint="RegisterWindowMessage", SetLastError=true)]
		extern static UInt32 RegisterWindowMessage( String lpMsg );

		[DllImport("user32.dll", EntryPoint="SendMessageTimeout", SetLastError=true)]
		extern static IntPtr SendMessageTimeout( IntPtr hWnd,
			UInt32 Msg,
			IntPtr wParam,
			IntPtr lParam,
			UInt32 fuFlags,
			UInt32 uTimeout,
			IntPtr result );

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			this.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.Installer_AfterInstall);
			this.AfterUninstall += new System.Configuration.Install.InstallEventHandler(this.Installer_AfterUninstall);
			this.BeforeUninstall += new System.Configuration.Install.InstallEventHandler(this.Installer_BeforeUninstall);
		}
		#endregion

		private void Installer_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
		{		
			StringBuilder exe_loc = new StringBuilder();
			StringBuilder temp_loc = new StringBuilder();
			// Both paths are built from the folder holding this assembly, so with the assembly in
			// C:\App they become C:\App\aps.exe and C:\App\Temp\ (the trailing backslash comes
			// from the next append).
			exe_loc.Append(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),"aps.exe"));
			temp_loc.Append(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),"Temp"));
			temp_loc.Append('\\');

			//apply initial settings
			InitialSetupClass.SetInitial(exe_loc.ToString(),temp_loc.ToString());

			//Start the client
			Process.Start(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),"aps.exe"));
		}

		/// <summary>
		/// Sends a named message, registered system-wide by RegisterWindowMessage, to every
		/// top-level window (0xffff is the broadcast handle) with wParam 1. Flags 3 block the
		/// caller and skip hung windows, and each window gets at most 200 ms.
		/// </summary>
		private void Installer_BeforeUninstall(object sender, System.Configuration.Install.InstallEventArgs e)
		{       
			//Ask the client to close
			SendMessageTimeout( new IntPtr( 0xffff  ), RegisterWindowMessage("450ADECE-63A1-4266-89F2-798B510A0294"), new IntPtr(1), IntPtr.Zero, 3, 200, IntPtr.Zero);
		}

		private void Installer_AfterUninstall(object sender, System.Configuration.Install.InstallEventArgs e)
		{
			//Remove Application Registry Information
			
			RegistryKey HKCU;
			RegistryKey SoftwareKey;
			// Everything runs in one try with an empty catch, so if deleting the settings tree
			// throws, the Run value below is never removed and no error reaches the installer.
			try
			{
				HKCU= Registry.CurrentUser;
				SoftwareKey=HKCU.OpenSubKey("Software",true);
				SoftwareKey.DeleteSubKeyTree("ActivePrint");
				RegistryKey swkey;
				swkey=HKCU.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run",true);
				swkey.DeleteValue("PRIVOMEXActivePrint30");

			}
			catch
			{

			}

		}
		internal class InitialSetupClass
		{
			/// <summary>
			/// Order matters: the FileTypes\Stored and main keys must exist before GetDocTypeList
			/// and SetupInitialPrinter reopen them by path. One empty catch covers all steps, so
			/// the first failure silently skips everything after it.
			/// </summary>
			public static void SetInitial(string exe_loc, string temp_loc)
			{
				try
				{
			
					RegistryKey HKCU=Registry.CurrentUser;

					RegistryKey SoftwareKey=HKCU.OpenSubKey("Software",true);
					RegistryKey mainKey=SoftwareKey.CreateSubKey("ActivePrint");

					RegistryKey fileTypeKey=mainKey.CreateSubKey("FileTypes");
					fileTypeKey.CreateSubKey("Stored");

					mainKey.CreateSubKey("Printers");

					mainKey.SetValue("APPath",exe_loc);
					mainKey.SetValue("AutoPrint",1);
					mainKey.SetValue("CFUEnabled",1);
					mainKey.SetValue("CheckForUpdate",60);
					mainKey.SetValue("DefaultPrinterID",0);
					mainKey.SetValue("ShowStatus",1);
					mainKey.SetValue("TempPath",temp_loc);
					mainKey.SetValue("WirelessPort",8000);
					mainKey.SetValue("WirelessEnabled",1);
					mainKey.Close();

					//Get Filetypes
					GetDocTypeList();
				
					// CreateDirectory does nothing if the folder already exists, and it accepts
					// the trailing backslash built in Installer_AfterInstall.
					System.IO.Directory.CreateDirectory(temp_loc);
				
					//Setup Initial Printer

					SetupInitialPrinter();
			
				}
				catch
				{
			
				}

			}

			/// <summary>
			/// Each kept extension becomes a value under FileTypes\Stored, named by the extension
			/// and holding the display name from GetFileTypeName.
			/// </summary>
			private static void GetDocTypeList()
			{
				/* get all the file handlers from the registry */


				ArrayList dextkeys=FilterOutCompatible(FilterOutFTS(Microsoft.Win32.Registry.ClassesRoot.GetSubKeyNames()));

				int x=0;
				int len=dextkeys.Count;
			
				for(x=0;x<len;x++)
				{
					Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\ActivePrint\\FileTypes\\Stored",true).SetValue((string)dextkeys[x],GetFileTypeName((string)dextkeys[x]) );
				
				}

			}

			/// <summary>
			/// Collects names starting with "." from the class-root list, in the order given, and
			/// stops once c consecutive non-dot names reach a tenth of the list. With 5000 names it
			/// stops after 500 non-dot names in a row. With fewer than 10 names the limit is 0, so
			/// the loop breaks at once and returns an empty list.
			/// </summary>
			private static ArrayList FilterOutFTS(string[] vals)
			{
				int c=0;
				int x=0;
				int size=vals.Length;
				ArrayList nlist=new ArrayList();
			
				for(x=0;x<size;x++)
				{
					if(c>=size/10)
					{
						break;
					}
					if (vals[x].StartsWith(".")==true)
					{
						c=0;
						nlist.Add(vals[x]);
					}
					else
					{
						c++;
					}
				
				}

				return(nlist);
			}

			private static ArrayList FilterOutCompatible(ArrayList vals)
			{
				int x=0;
				int size=vals.Count;
				ArrayList nlist=new ArrayList();

				for(x=0;x<size;x++)
				{
					if(true==(IsThisCompatible((string)vals[x])))
					{
						nlist.Add(vals[x]);
					}

				}
				return nlist;
			}

			/// <summary>
			/// An extension counts as compatible when its default value names a file type and that
			/// type has a shell\Print\command key. A missing command key returns false, as does any
			/// exception raised inside the try.
			/// </summary>
			private static bool IsThisCompatible(string extension)
			{
				//First get the name of the printable file type.
				//If the key exists then the file type should be compatible.

			
				RegistryKey tempkey;

			
				string ftypename=(string)Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(extension,false).GetValue("");

				    try
				    {	
						//Check if Explorer "Print" Command Exists
						tempkey=Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(ftypename+"\\shell\\Print\\command",false);

						if(tempkey==null)
						{
							// No print command!
							return(false);
						}

						tempkey.Close();

						return(true);
					}
					catch
					{
						return(false);
					}
			}
		

			/// <summary>
			/// Returns the file type's description, or the file type name itself when the
			/// description is null or empty. For example, an extension mapped to "txtfile" yields
			/// the default value of the txtfile key, or "txtfile" if that is blank.
			/// </summary>
			private static string GetFileTypeName(string extension)
			{
				string ftypename;
				string ftypedesc;

				ftypename=(string)Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(extension,false).GetValue("");
				ftypedesc=(string)Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(ftypename,false).GetValue("");
				if (ftypedesc==null)
				{
					return(ftypename);
				}	
				if (ftypedesc==string.Empty)
				{
					return(ftypename);
				}
				if (ftypedesc=="")
				{
					return(ftypename);
				}
				return(ftypedesc);
			}
		

			/// <summary>
			/// A new PrinterSettings starts on the system default printer, so its name is what gets
			/// stored as printer 0.
			/// </summary>
			private static void SetupInitialPrinter()
			{
				Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\ActivePrint",true).SetValue("DefaultPrinterID","0");

				PrinterSettings ps=new PrinterSettings();
			
				string printerid=ps.PrinterName;

				PrinterInstallerClass.PrinterObject printerSettings=PrinterInstallerClass.GetPrinterSettings(printerid);
				int printerInternalID=0;
				// The PrinterObject fields are bools, so each converts to 1 or 0; Copies stores
				// whether the driver supports setting copies, not a copy count.
				int cop=Convert.ToInt32(printerSettings.copies);
				int orien=Convert.ToInt32(printerSettings.orientation);
				int color=Convert.ToInt32(printerSettings.color);
				int qual=Convert.ToInt32(printerSettings.quality);
				RegistryKey printerkey=Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\ActivePrint\\Printers\\0");
				printerkey.SetValue("PrinterName",printerid);
				printerkey.SetValue("ID",printerInternalID);
				printerkey.SetValue("Copies",cop);
				printerkey.SetValue("Orientation",orien);
				printerkey.SetValue("Color",color);
				printerkey.SetValue("PrintQuality",qual);
				printerkey.Close();
			
			}

		}
	}

	/// <summary>
	/// Wraps winspool calls to read one printer's DEVMODE capabilities and to list printer names.
	/// </summary>
	internal class PrinterInstallerClass
	{

		// Functions

		[DllImport("winspool.drv", EntryPoint="DocumentProperties", SetLastError=true)]
		private static extern long DocumentProperties(IntPtr hWnd, IntPtr hPrinter,
			string pPrinterName, IntPtr pDevModeOutput,
			IntPtr pDevModeInput, int fMode);

		[DllImport("winspool.drv", EntryPoint="EnumPrinters", CharSet=CharSet.Auto, SetLastError=true)]
		private static extern bool EnumPrinters(PrinterEnumFlags Flags, string Name, uint Level, IntPtr pPrinterEnum, uint cbBuf, ref uint pcbNeeded, ref uint pcReturned);

		[DllImport("winspool.drv", EntryPoint="OpenPrinter",SetLastError=true,CharSet=CharSet.Auto, ExactSpelling=false, CallingConvention=CallingConvention.StdCall)]
		private static extern int OpenPrinter(string pPrinterName, out IntPtr phPrinter, PRINTER_DEFAULTS pDefault);

		[DllImport("winspool.drv", EntryPoint="SetDefaultPrinter",SetLastError=true,CharSet=CharSet.Auto, ExactSpelling=false, CallingConvention=CallingConvention.StdCall)]
		private static extern bool SetDefaultPrinter(string Name);

		[DllImport("winspool.drv", EntryPoint="ClosePrinter",SetLastError=true,ExactSpelling=false, CallingConvention=CallingConvention.StdCall)]
		private static extern int ClosePrinter(IntPtr hPrinter);

		/// <summary>
		/// Bits of DEVMODE.dmFields; a set bit means the driver honours that member.
		/// </summary>
		private const long DM_ORIENTATION=0x00000001L;
		private const long DM_COLOR=0x00000800L;
		private const long DM_COPIES=0x00000100L;
		private const long DM_PRINTQUALITY=0x00000400L;

		//Internal functions and structs

		public class PrinterObject
		{
			public StringBuilder name=new StringBuilder();
			public bool copies=false;
			public bool quality=false;
			public bool color=false;
			public bool orientation=false;
			public bool defaultPrinter=false;
		}

		/// <summary>
		/// Values follow the Win32 PRINTER_ENUM constants, where CONNECTIONS and FAVORITE share
		/// 0x4.
		/// </summary>
		[Flags()]
		private enum PrinterEnumFlags
		{
			PRINTER_ENUM_DEFAULT = 0x00000001,
			PRINTER_ENUM_LOCAL = 0x00000002,
			PRINTER_ENUM_CONNECTIONS = 0x00000004,
			PRINTER_ENUM_FAVORITE = 0x00000004,
			PRINTER_ENUM_NAME = 0x00000008,
			PRINTER_ENUM_REMOTE = 0x00000010,
			PRINTER_ENUM_SHARED = 0x00000020,
			PRINTER_ENUM_NETWORK = 0x00000040,
			PRINTER_ENUM_EXPAND = 0x00004000,
			PRINTER_ENUM_CONTAINER = 0x00008000,
			PRINTER_ENUM_ICONMASK = 0x00ff0000,
			PRINTER_ENUM_ICON1 = 0x00010000,
			PRINTER_ENUM_ICON2 = 0x00020000,
			PRINTER_ENUM_ICON3 = 0x00040000,
			PRINTER_ENUM_ICON4 = 0x00080000,
			PRINTER_ENUM_ICON5 = 0x00100000,
			PRINTER_ENUM_ICON6 = 0x00200000,
			PRINTER_ENUM_ICON7 = 0x00400000,
			PRINTER_ENUM_ICON8 = 0x00800000,
			PRINTER_ENUM_HIDE = 0x01000000
		}

		/// <summary>
		/// Matches the level 4 record that GetPrinters walks by hand: two string pointers and one
		/// 4-byte attribute field.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
			private struct PRINTER_INFO_4
		{
			public string pPrinterName;
			public string pServerName;
			public int Attributes;
		}		

		[StructLayout(LayoutKind.Sequential)]
			private struct PRINTER_DEFAULTS
		{
			public IntPtr pDatatype;
			public IntPtr pDevMode;
			public int DesiredAccess;
		}

		/// <summary>
		/// Only the fixed public part is marshalled; any driver-specific bytes after dmSize are
		/// left in the raw buffer and ignored.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct DEVMODE
		{
			[MarshalAs(  UnmanagedType.ByValTStr, SizeConst = 32 )] 
			public string dmDeviceName;
			public short dmSpecVersion;
			public short dmDriverVersion;
			public short dmSize;
			public short dmDriverExtra; 
			public int dmFields;
			public short dmOrientation;
			public short dmPaperSize;
			public short dmPaperLength;
			public short dmPaperWidth;
			public short dmScale;
			public short dmCopies;
			public short dmDefaultSource;
			public short dmPrintQuality;
			public short dmColor;
			public short dmDuplex;
			public short dmYResolution;
			public short dmTTOption;
			public short dmCollate;
			[MarshalAs( UnmanagedType.ByValTStr,SizeConst = 32 )]
			public string dmFormName;
			public short dmLogPixels;
			public short dmBitsPerPel;
			public int dmPelsWidth;
			public int dmPelsHeight;
			public int dmDisplayFlags;
			public int dmDisplayFrequency;
			public int dmICMMethod;
			public int dmICMIntent;
			public int dmMediaType;
			public int dmDitherType;
			public int dmReserved1;
			public int dmReserved2;
			public int dmPanningWidth;
			public int dmPanningHeight;
		}

		/// <summary>
		/// If OpenPrinter yields no handle, the returned object keeps all flags false and an empty
		/// name. Otherwise the DEVMODE buffer is read, decoded, then freed and the handle closed.
		/// </summary>
		public static PrinterObject GetPrinterSettings(string printername)
		{
			PrinterObject pob=new PrinterObject();

			IntPtr hprinter;
			PRINTER_DEFAULTS defs=new PRINTER_DEFAULTS();
			OpenPrinter(printername,out hprinter,defs);
			if (hprinter!=IntPtr.Zero)
			{
				//Extract devmode
				DEVMODE devMode=new DEVMODE();
				//First get the pointer 
				IntPtr pDevmode=GetDevMode(printername,hprinter);
				// Now marshal it into the structure
				devMode=(DEVMODE)Marshal.PtrToStructure(pDevmode,typeof(DEVMODE));
				//Now check flags indicating whether available functionality is set or not.
				pob.color=Convert.ToBoolean(devMode.dmFields & DM_COLOR);
				pob.copies=Convert.ToBoolean(devMode.dmFields & DM_COPIES);
				pob.orientation=Convert.ToBoolean(devMode.dmFields & DM_ORIENTATION);
				if(Convert.ToBoolean(devMode.dmFields & DM_PRINTQUALITY))
				{
					// Negative dmPrintQuality values are the predefined DEVMODE quality levels, so
					// only those mark quality as available; a positive DPI value leaves it false.
					if (devMode.dmPrintQuality<0)
					{
						//Supports print quality
						pob.quality=true;
					}
					else
					{
						pob.quality=false;
					}
				}
				else
				{
					// PrintQuality field is not set so not available
					pob.quality=false;
				}
				pob.name.Append(printername);
				Marshal.FreeHGlobal(pDevmode);
				ClosePrinter(hprinter);
			}
			return(pob);
		}

		/// <summary>
		/// Uses the two-call DocumentProperties pattern: mode 0 with no buffer returns the size
		/// needed, then mode 2 fills a buffer of that size. The caller owns the returned HGlobal
		/// and must free it.
		/// </summary>
		private static IntPtr GetDevMode(string printername, IntPtr hPrinter)
		{
			// This call to DocumentProperties returns the size of buffer needed for DevMode Structure.
			long sizeNeeded=DocumentProperties(IntPtr.Zero,hPrinter,printername,IntPtr.Zero,IntPtr.Zero, 0);
			// Now allocate the correct amount of memory.
			IntPtr pDevMode=Marshal.AllocHGlobal(   (int)sizeNeeded );
			DocumentProperties(IntPtr.Zero,hPrinter,printername,pDevMode,IntPtr.Zero,2);
			return(pDevMode);
		}

		/// <summary>
		/// Calls EnumPrinters twice at level 4 for local and connected printers: first with no
		/// buffer to learn cbNeeded, then with a buffer of that size.
		/// </summary>
		public static ArrayList GetPrinters()
		{
			// time to find out how much memory we are going to need
			uint cbNeeded=0;
			uint cReturned=0;
			bool ret=EnumPrinters(PrinterEnumFlags.PRINTER_ENUM_LOCAL|PrinterEnumFlags.PRINTER_ENUM_CONNECTIONS,
				null,
				4,
				IntPtr.Zero,
				0, 
				ref  cbNeeded, 
				ref  cReturned);
			IntPtr ep=Marshal.AllocHGlobal((int)cbNeeded);
			//Now fill buffer allocated with enough memory
			ret=EnumPrinters(PrinterEnumFlags.PRINTER_ENUM_LOCAL|
				PrinterEnumFlags.PRINTER_ENUM_CONNECTIONS,
				null,
				4,
				ep,
				cbNeeded,
				ref  cbNeeded,
				ref  cReturned);
			ArrayList printer_list=new ArrayList();
			if (ret)
			{
			
			

				//We now have an array of structs to access the information;
				PRINTER_INFO_4[] pinfo=new PRINTER_INFO_4[cReturned];
				int addr=ep.ToInt32();	
				// Each record takes 12 bytes, 4 per field, so record z starts at ep + 12*z. For
				// example, the second printer's name pointer is read at ep+12 and its attributes
				// at ep+20.
				for (int z=0; z<  cReturned; z++)
					{
    
			
						pinfo[z].pPrinterName=Marshal.PtrToStringAuto(Marshal.ReadIntPtr(new IntPtr(addr)));
						addr+=4;
						pinfo[z].pServerName=Marshal.PtrToStringAuto(Marshal.ReadIntPtr(new IntPtr(addr)));
						addr+=4;
						pinfo[z].Attributes=Marshal.ReadInt32(new IntPtr(addr));
						addr+=4;
						printer_list.Add(pinfo[z].pPrinterName);
					
				}
				Marshal.FreeHGlobal(ep);
				return(printer_list);
			}


			return(printer_list);	
		}

	}
}
