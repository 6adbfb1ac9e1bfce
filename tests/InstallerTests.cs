/*
 * Runs the installer and uninstaller through mono's installutil in a child process against
 * bin/APSDotNet.dll, then checks what they leave in HKCU, in the temp folder and among running
 * clients. The static constructor sets the registry and window folders as environment variables of
 * this process, which each child then inherits. xUnit makes a new instance per test, so Dispose
 * runs after every test: it uninstalls, kills any client still listed in the windows folder and
 * deletes that folder.
 */
namespace APSDotNet.Tests
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Threading;
	using Microsoft.Win32;
	using Xunit;

	// Runs the installer as InstallUtil does, in a child process, on the build in bin/.
	// HKCR lives beside the tests, the client's windows in a temp folder; HKCU is the user's own.
	public class InstallerTests : IDisposable
	{
		/// <summary>
		/// Four levels above the test output folder; a missing folder only shows up when
		/// installutil fails.
		/// </summary>
		static readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../bin"));
		/// <summary>
		/// Static, so every test in one run shares the same folder, and the Guid keeps parallel
		/// runs apart.
		/// </summary>
		static readonly string Windows = Path.Combine(Path.GetTempPath(), "aps-windows-" + Guid.NewGuid());
		const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";

		/// <summary>
		/// Runs once per run; deleting classes-root first drops keys such as .aps0 to .aps33 left
		/// by an earlier run.
		/// </summary>
		static InstallerTests()
		{
			string classesRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "classes-root");
			if (Directory.Exists(classesRoot))
			{
				Directory.Delete(classesRoot, true);
			}
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", classesRoot);
			Environment.SetEnvironmentVariable("USER32_WINDOWS", Windows);
		}

		/// <summary>
		/// Every value in args is joined with spaces before the dll path.
		/// </summary>
		static void InstallUtil(string printer, params string[] args)
		{
			// installutil takes a path that starts with '/' for an option: give it bin/ from the root.
			ProcessStartInfo psi = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe " + string.Join(" ", args) + " bin/APSDotNet.dll");
			psi.WorkingDirectory = Path.GetDirectoryName(Bin);
			psi.UseShellExecute = false;
			// Removing both leaves the child only the printer passed here, or none at all.
			psi.EnvironmentVariables.Remove("LPDEST");
			psi.EnvironmentVariables.Remove("PRINTER");
			if (printer != null)
			{
				psi.EnvironmentVariables["PRINTER"] = printer;
			}
			using (Process p = Process.Start(psi))
			{
				// Waits up to 60 seconds, then fails the test rather than hanging it.
				Assert.True(p.WaitForExit(60000), "installutil did not end");
				Assert.Equal(0, p.ExitCode);
			}
		}

		static void Install(string printer = null)
		{
			InstallUtil(printer);
		}

		static void Uninstall()
		{
			InstallUtil(null, "/u");
		}

		/// <summary>
		/// Null both when the key is missing and when the value is.
		/// </summary>
		static object Value(string key, string name)
		{
			using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key))
			{
				return k == null ? null : k.GetValue(name);
			}
		}

		/// <summary>
		/// An empty name sets the key's default value; Flush writes it out before a child process
		/// reads the registry.
		/// </summary>
		static void SetValue(RegistryKey root, string key, string name, string value)
		{
			using (RegistryKey k = root.CreateSubKey(key))
			{
				k.SetValue(name, value);
				k.Flush();
			}
		}

		/// <summary>
		/// Checks up to 100 times with 100 ms sleeps, about ten seconds in all, then returns one
		/// last check.
		/// </summary>
		static bool Until(Func<bool> done)
		{
			for (int i = 0; i < 100 && !done(); i++)
			{
				Thread.Sleep(100);
			}
			return done();
		}

		/// <summary>
		/// The state letter follows ") " in /proc/pid/stat, and a zombie that is not yet reaped
		/// still has that file, so it counts as ended.
		/// </summary>
		static bool Running(int pid)
		{
			try
			{
				return !File.ReadAllText("/proc/" + pid + "/stat").Contains(") Z ");
			}
			catch (IOException)
			{
				return false;
			}
		}

		/// <summary>
		/// Each file there is named by a client's process id, as Dispose and the tests parse it.
		/// </summary>
		static string[] ClientWindows()
		{
			return Directory.Exists(Windows) ? Directory.GetFiles(Windows) : new string[0];
		}

		public void Dispose()
		{
			Uninstall();
			foreach (string window in ClientWindows())
			{
				int pid = int.Parse(Path.GetFileName(window));
				if (Running(pid))
				{
					Process.GetProcessById(pid).Kill();
				}
			}
			if (Directory.Exists(Windows))
			{
				Directory.Delete(Windows, true);
			}
		}

		[Fact]
		public void InstallStoresTheSettingsAndMakesTheTempFolder()
		{
			Install();
			string tempPath = (string)Value("Software\\ActivePrint", "TempPath");
			Assert.Equal(Path.Combine(Bin, "aps.exe"), Value("Software\\ActivePrint", "APPath"));
			// TempPath is stored with a trailing backslash, so it is compared as Bin/Temp plus
			// "\\".
			Assert.Equal(Path.Combine(Bin, "Temp") + "\\", tempPath);
			Assert.True(Directory.Exists(tempPath));
			Assert.Equal(60, Value("Software\\ActivePrint", "CheckForUpdate"));
			Assert.Equal(8000, Value("Software\\ActivePrint", "WirelessPort"));
		}

		[Fact]
		public void InstallStoresThePrintableFileTypes()
		{
			// Three keys that are not extensions, so 40 keys in all: FilterOutFTS stops after size/10 of them in a row.
			SetValue(Registry.ClassesRoot, ".apsdoc", "", "APS.Document");
			SetValue(Registry.ClassesRoot, "APS.Document", "", "APS Test Document");
			SetValue(Registry.ClassesRoot, "APS.Document\\shell\\Print\\command", "", "print %1");
			SetValue(Registry.ClassesRoot, ".apsbare", "", "APS.Bare");
			SetValue(Registry.ClassesRoot, "APS.Bare\\shell\\Print\\command", "", "print %1");
			SetValue(Registry.ClassesRoot, ".apsview", "", "APS.View");
			SetValue(Registry.ClassesRoot, "APS.View\\shell\\Open\\command", "", "view %1");
			for (int i = 0; i < 34; i++)
			{
				SetValue(Registry.ClassesRoot, ".aps" + i, "", "APS.Missing");
			}
			Install();
			// .apsdoc has a print command and a description, so the description is stored;
			// .apsbare has no description, so its ProgID is stored; .apsview only opens and is not
			// stored.
			Assert.Equal("APS Test Document", Value("Software\\ActivePrint\\FileTypes\\Stored", ".apsdoc"));
			Assert.Equal("APS.Bare", Value("Software\\ActivePrint\\FileTypes\\Stored", ".apsbare"));
			Assert.Null(Value("Software\\ActivePrint\\FileTypes\\Stored", ".apsview"));
		}

		[Theory]
		[InlineData(null, "Office", 1)]
		[InlineData("Plain", "Plain", 0)]
		public void InstallRecordsThePrinterAndWhatItSupports(string printer, string name, int colorAndQuality)
		{
			Install(printer);
			Assert.Equal(name, Value("Software\\ActivePrint\\Printers\\0", "PrinterName"));
			Assert.Equal(1, Value("Software\\ActivePrint\\Printers\\0", "Copies"));
			Assert.Equal(1, Value("Software\\ActivePrint\\Printers\\0", "Orientation"));
			Assert.Equal(colorAndQuality, Value("Software\\ActivePrint\\Printers\\0", "Color"));
			Assert.Equal(colorAndQuality, Value("Software\\ActivePrint\\Printers\\0", "PrintQuality"));
		}

		[Fact]
		public void InstallStartsTheClientAndUninstallClosesIt()
		{
			Install();
			Assert.True(Until(() => ClientWindows().Length == 1), "no client window");
			int pid = int.Parse(Path.GetFileName(ClientWindows()[0]));
			Assert.True(Running(pid));
			Uninstall();
			Assert.True(Until(() => ClientWindows().Length == 0), "the client window stays");
			Assert.True(Until(() => !Running(pid)), "the client runs on");
		}

		[Fact]
		public void UninstallRemovesTheSettingsAndTheStartUpEntryOnly()
		{
			Install();
			// The test adds this Run entry itself, and a second one that uninstall must keep.
			SetValue(Registry.CurrentUser, RunKey, "PRIVOMEXActivePrint30", Path.Combine(Bin, "aps.exe"));
			SetValue(Registry.CurrentUser, RunKey, "APSTestOther", "other.exe");
			Uninstall();
			Assert.Null(Registry.CurrentUser.OpenSubKey("Software\\ActivePrint"));
			Assert.Null(Value(RunKey, "PRIVOMEXActivePrint30"));
			Assert.Equal("other.exe", Value(RunKey, "APSTestOther"));
			// HKCU is the user's own hive, so the kept entry is removed here by hand.
			using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey, true))
			{
				run.DeleteValue("APSTestOther");
				run.Flush();
			}
		}
	}
}
