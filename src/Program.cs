/*
 * Installs or removes locale help content under %WinDir%\Help\OEM, driven by the first
 * command-line argument ("/hasinstall" or "/hascleanup"). Both commands map the first 11
 * characters of the WMI SystemFamily value to a prefix for embedded .reg resources. Each resource
 * is written to %Temp%, applied with reg import and then deleted. Install imports the Remove file
 * and then the settings file; cleanup imports only the Remove file and deletes files listed in an
 * XML manifest. On an OS whose name lacks "vista", both commands also run an embedded updater
 * executable with argument HPTCE and then delete it; a non-zero exit code sets a registry flag.
 */
using System;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security.Principal;
using System.Management;
using System.IO;
using System.Diagnostics;
using System.Xml;

namespace HPHASUtil
{
    class Program
    {
        static void Main(string[] args)
        {
            string regSetting = "";
            string action = "";
            // The WMI query runs before the argument is checked, so it also runs when the action
            // turns out to be unknown.
            string productLine = getProductLine();
            // With no arguments, args[0] throws and action stays "", so neither branch matches and
            // the program exits without doing anything.
            try
            {
                action = args[0];
            }
            catch
            {//do nothing, to avoid errors with no arguments
            }

            if (action.ToLower().Equals("/hasinstall"))
            {
                bool isVista = checkVista();
                // Example: a SystemFamily of "103C_5336AN xyz" is cut to "103C_5336AN" and maps to
                // "regNPC", which selects resources regNPCRemove.reg and regNPC.reg. An empty or
                // unlisted family falls to "regDefault".
                switch (productLine)
                {
                    case "103C_53316J":
                        regSetting = "regCPC";
                        break;
                    case "103C_53307F":
                        regSetting = "regCPC";
                        break;
                    case "103C_5336AN":
                        regSetting = "regNPC";
                        break;
                    case "103C_5335KV":
                        regSetting = "regNPC";
                        break;
                    case "103C_53335X":
                        regSetting = "regCPC";
                        break;
                    default:
                        regSetting = "regDefault";
                        break;
                }//end switch
                
                if (isVista)
                {
                    // The Remove file is imported before the settings file, so the values in the
                    // settings file are applied last.
                    loadRegistry(regSetting + "Remove.reg");
                    loadRegistry(regSetting + ".reg");
                    runPostMethod();
                }
                else
                {
                    //check if help update is running
                    if (checkHASUpdate())
                    {
                        // checkHASUpdate deletes the marker file when it finds it, so a later run
                        // with no new marker takes the clean-install path.
                        runHASUpdate(regSetting);
                    }
                    else
                    {
                        runCleanInstall(regSetting);
                    }
                }
            }
            else if (action.ToLower().Equals("/hascleanup"))
            {
                bool isVista = checkVista();
                // This mapping duplicates the install switch; both must be changed together or the
                // two commands will use different resource sets.
                switch (productLine)
                {
                    case "103C_53316J":
                        regSetting = "regCPC";
                        break;
                    case "103C_53307F":
                        regSetting = "regCPC";
                        break;
                    case "103C_5336AN":
                        regSetting = "regNPC";
                        break;
                    case "103C_5335KV":
                        regSetting = "regNPC";
                        break;
                    case "103C_53335X":
                        regSetting = "regCPC";
                        break;
                    default:
                        regSetting = "regDefault";
                        break;
                }//end switch
                
                // Cleanup imports only the Remove resource and never the settings file.
                loadRegistry(regSetting + "Remove.reg");
                removeDownloadedH1S();
                
                //only delete the updater if on xpsp2
                if (!isVista)
                {
                    endHelpUpdate();
                    deleteUpdater();
                }
            }
        }//end main

        /// <summary>
        /// Order matters: registry settings first, then art copies and DLL registration, then the
        /// updater run. endHelpUpdate writes the updater to %Temp% before running it, and
        /// deleteUpdater removes it afterward.
        /// </summary>
        private static void runHASUpdate(string filename)
        {
            loadRegistry(filename + "Remove.reg");
            loadRegistry(filename + ".reg");
            runPostMethod();            
            endHelpUpdate();
            deleteUpdater();
        }//end runHASUpdate

        /// <summary>
        /// cleanup runs before and after the update. copyFromTemp moves files staged under
        /// %Temp%\HPHelp into the OEM help folders between the two runs.
        /// </summary>
        private static void runCleanInstall(string filename)
        {
            cleanup();
            copyFromTemp();
            runHASUpdate(filename);
            cleanup();
        }//end runCleanInstall

        private static void runUninstallCleanup()
        {
            //does nothing.
        }//end runUninstallCleanup

        /// <summary>
        /// All three steps share one try block. The first exception, such as a missing C:\NPCHelp,
        /// skips the remaining steps and is swallowed.
        /// </summary>
        private static void cleanup()
        {
            try
            {
                string windir = Environment.GetEnvironmentVariable("WinDir");
                emptyFolder(new System.IO.DirectoryInfo("C:\\NPCHelp"));
                System.IO.File.Delete(windir + "\\Help\\HelpConfig.xml");
                // Directory.Delete without the recursive flag requires an empty folder, which is
                // why emptyFolder runs first.
                System.IO.Directory.Delete("C:\\NPCHelp");
            }
            catch
            {
            }
        }//end cleanup

        /// <summary>
        /// Returns true only when the marker file exists, and deletes it in the same call, so each
        /// marker is consumed once.
        /// </summary>
        private static bool checkHASUpdate()
        {
            bool retVal = false;
            string windir = Environment.GetEnvironmentVariable("Windir");
            if (System.IO.File.Exists(windir + "\\help\\HelpUpdate.txt"))
            {
                retVal = true;
                System.IO.File.Delete(windir + "\\help\\HelpUpdate.txt");

            }//end if HelpUpdate.txt exists
            
            return retVal;
        }//end checkHASUpdate

        private static void endHelpUpdate()
        {
            // The updater is written to %Temp% right before launch. WaitForExit blocks until it
            // finishes, so ExitCode is valid below.
            string temp = Environment.GetEnvironmentVariable("Temp") + "\\";
            copyUpdaterToTemp();

            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = temp + "HPHelpUpdater.exe";
            info.Arguments = "HPTCE";
            Process process = new Process();
            process.StartInfo = info;
            process.Start();
            process.WaitForExit();

            if (process.ExitCode != 0)
            {
                // A non-zero exit code is recorded by writing InitHelpUpdater = "1" under the HPSF
                // key.
                setHelpUpdater();
            }//end if process didn't exit successfully
        }//end endHelpUpdate

        private static void deleteUpdater()
        {
            string temp = Environment.GetEnvironmentVariable("Temp") + "\\";
            System.IO.File.Delete(temp + "HPHelpUpdater.exe");
        }//end deleteUpdater

        /// <summary>
        /// GetManifestResourceStream(Type, string) prefixes the name with Program's namespace, so
        /// the embedded resource must be named HPHASUtil.HPHelpUpdater.exe.
        /// </summary>
        public static void copyUpdaterToTemp()
        {
            string temp = Environment.GetEnvironmentVariable("Temp") + "\\";
            string s = temp + "HPHelpUpdater.exe";
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                byte[] toWrite = new byte[0];
                using (Stream stream = asm.GetManifestResourceStream(typeof(Program), "HPHelpUpdater.exe"))
                {
                    // The whole resource is read into one buffer sized from the stream length.
                    toWrite = new byte[stream.Length];
                    stream.Read(toWrite, 0, toWrite.Length);
                    stream.Close();
                    stream.Dispose();
                }//end using stream

                // File.Create overwrites any existing file of the same name.
                using (Stream stream2 = System.IO.File.Create(s))
                {

                    stream2.Write(toWrite, 0, toWrite.Length);
                    stream2.Close();
                    stream2.Dispose();
                }//end using stream2

                //just in case... give the file a chance to actually exist
                do
                { //loop
                } while (!System.IO.File.Exists(s));
            }
            catch (System.IO.IOException)
            {
            }
            catch 
            {
            }
        }//end copyUpdaterToTemp

        /// <summary>
        /// Takes a bare resource name such as "regCPC.reg" and writes it to "%Temp%\regCPC.reg".
        /// The resource is looked up by the text after the last backslash, which is the original
        /// name again.
        /// </summary>
        public static void loadRegistry(string filename)
        {
            string temp = Environment.GetEnvironmentVariable("Temp") + "\\";
            filename = temp + filename;

            try
            {
                // An empty filename leaves only the temp prefix, so nothing is extracted or
                // imported.
                if (!filename.Equals(temp))
                {
                    Assembly asm = Assembly.GetExecutingAssembly();
                    byte[] toWrite = new byte[0];
                    using (Stream stream = asm.GetManifestResourceStream(typeof(Program), filename.Substring(filename.LastIndexOf("\\") + 1)))
                    {
                        toWrite = new byte[stream.Length];
                        stream.Read(toWrite, 0, toWrite.Length);
                        stream.Close();
                        stream.Dispose();
                    }//end using stream

                    using (Stream stream2 = System.IO.File.Create(filename))
                    {

                        stream2.Write(toWrite, 0, toWrite.Length);
                        stream2.Close();
                        stream2.Dispose();
                    }//end using stream2

                    //just in case... give the file a chance to actually exist
                    do
                    { //loop
                    } while (!System.IO.File.Exists(filename));

                    // "reg import" runs hidden and is awaited, so the temp file is not deleted
                    // while reg still reads it.
                    ProcessStartInfo regInfo = new ProcessStartInfo();
                    regInfo.FileName = "reg";
                    regInfo.WindowStyle = ProcessWindowStyle.Hidden;

                    regInfo.Arguments = "import \"" + filename + "\"";
                    Process regProc = new Process();
                    regProc.StartInfo = regInfo;
                    regProc.Start();
                    regProc.WaitForExit();


                    // Only IOException is caught in this method; other exceptions propagate to the
                    // caller.
                    System.IO.File.Delete(filename);
                }
            }
            catch (System.IO.IOException)
            {
            }
        }//end loadRegistry

        /// <summary>
        /// Works depth-first. Each subdirectory is emptied before its own non-recursive Delete, and
        /// the root folder itself is left in place.
        /// </summary>
        private static void emptyFolder(System.IO.DirectoryInfo directoryInfo)
        {
            foreach (System.IO.FileInfo file in directoryInfo.GetFiles())
            {
                file.Delete();
            }
            foreach (System.IO.DirectoryInfo subDirectory in directoryInfo.GetDirectories())
            {
                emptyFolder(subDirectory);
                subDirectory.Delete();
            }
        }//end emptyFolder

        /// <summary>
        /// Each subfolder of %Temp%\HPHelp is treated as a locale, and its files are moved into
        /// %WinDir%\help\oem\&lt;locale&gt;.
        /// </summary>
        public static void copyFromTemp()
        {
            string temp = Environment.GetEnvironmentVariable("Temp");
            string tempHelp = temp + "\\HPHelp";
            System.IO.DirectoryInfo tempHelpPath = new System.IO.DirectoryInfo(tempHelp);
            try
            {

                string windir = Environment.GetEnvironmentVariable("WinDir");
                string dest = windir + "\\help\\oem\\";
                if (System.IO.Directory.Exists(tempHelp))
                {
                    System.IO.DirectoryInfo[] directoryfiles = tempHelpPath.GetDirectories();
                    foreach (System.IO.DirectoryInfo d in directoryfiles) //for each locale in temphelppath
                    {
                        // CreateDirectory does nothing when the folder already exists.
                        System.IO.Directory.CreateDirectory(dest + d.Name);
                        System.IO.FileInfo[] files = d.GetFiles();
                        foreach (System.IO.FileInfo file in files)
                        {
                            // Existing destination files are kept; the staged copy then stays in
                            // %Temp%.
                            if (!System.IO.File.Exists(dest + d.Name + "\\" + file.Name))
                            {
                                file.MoveTo(dest + d.Name + "\\" + file.Name);
                            }//end if file doesn't exist in the real help directory
                        }//end for each file in directory
                    }//end for each directory in directoryfiles
                }
            }
            catch (System.IO.IOException)
            {
            }
        }//end copyFromTemp

        /// <summary>
        /// Returns "" when WMI setup fails or no object is returned. If several objects come back,
        /// the last one's value wins.
        /// </summary>
        public static string getProductLine()
        {
            string retVal = "";
            ManagementObjectCollection queryCollection = wmiCall("wmi", "Select * from MS_SystemInformation");
            if (queryCollection == null)
            {
                return retVal;
            }
            foreach (ManagementObject result in queryCollection)
            {
                object family = result["SystemFamily"];
                string familyText = family != null ? family.ToString() : "";
                // Example: "ABCDEFGHIJKLM" becomes "ABCDEFGHIJK"; shorter values are kept whole.
                retVal = familyText.Length >= 11 ? familyText.Substring(0, 11) : familyText;
            }//end foreach
            return retVal;
        }//end getProductLine

        /// <summary>
        /// Returns the "Wow6432Node\" segment only when that registry key exists and has a Version
        /// value. Otherwise, or on any exception, it returns "", so setHelpUpdater uses the native
        /// path.
        /// </summary>
        private static string set64BitPath()
        {
            try
            {
                string bitVal = "";

                if (Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Wow6432Node\\MellaDor\\HPActiveSupport") != null && Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Wow6432Node\\MellaDor\\HPActiveSupport").GetValue("Version", null) != null)
                {
                    bitVal = "Wow6432Node\\";
                }
                return bitVal;
            }
            catch
            {
                return "";
            } //end try/catch
        }//end set64BitPath

        /// <summary>
        /// Art files are copied before the DLL is registered.
        /// </summary>
        public static void runPostMethod()
        {
            copyArt();
            registerDLL();
        }//end runPostMethod

        /// <summary>
        /// The 64-bit and 32-bit v2.0.50727 regasm can both run, each registering checkMui.dll with
        /// /codebase, which records its file path, and /s for silent output. Exit codes are
        /// ignored.
        /// </summary>
        private static void registerDLL()
        {
            string windir = Environment.GetEnvironmentVariable("WinDir");
            string regasm = windir + "\\Microsoft.NET\\Framework";
            string checkMui = windir + "\\Help\\OEM\\scripts\\checkMui.dll";
            try
            {
                if (System.IO.Directory.Exists(regasm + "64"))
                {
                    string regasm64 = regasm + "64\\v2.0.50727\\regasm.exe";
                    if (System.IO.File.Exists(regasm64))
                    {
                        execProcess(regasm64, "/codebase \"" + checkMui + "\" /s");
                    }
                }
                if (System.IO.Directory.Exists(regasm))
                {
                    regasm += "\\v2.0.50727\\regasm.exe";
                    if (System.IO.File.Exists(regasm))
                    {
                        execProcess(regasm, "/codebase \"" + checkMui + "\" /s");
                    }
                }
            }
            catch
            {//probably a really bad order, but whatever
                // The fallback searches the Framework version folders for regasm. An empty result
                // makes execProcess return -1 without starting anything.
                string alt = FindDotNetExecutable("regasm.exe");
                execProcess(alt, "/codebase \"" + checkMui + "\" /s");
            }
        }//end registerDLL
        
        /// <summary>
        /// Uses Framework64 when it exists and returns the first version folder, in GetDirectories
        /// order, that holds the executable. Returns "" when no folder holds it.
        /// </summary>
        private static string FindDotNetExecutable (string dotnetexec)
        {
            string windir = Environment.GetEnvironmentVariable("WinDir");
            string net = windir + "\\Microsoft.NET\\Framework";
            if (System.IO.Directory.Exists(net + "64"))
            {
                net += "64";
            }
            System.IO.DirectoryInfo directories = new System.IO.DirectoryInfo(net);
            System.IO.DirectoryInfo[] ver = directories.GetDirectories();
            foreach (System.IO.DirectoryInfo d in ver) 
            {
                string exe = d.FullName + "\\" + dotnetexec;
                if (System.IO.File.Exists(exe))
                {
                    return exe;
                }
            }
	return "";
        }//end FindDotNETExecutable

        /// <summary>
        /// Copies the en-US art file into every other locale folder and renames the suffix. For
        /// example, locale "de-DE" gets hp.npc.prjArt_de-DE.h1s. The scripts and en-us folders are
        /// skipped case-insensitively.
        /// </summary>
        private static void copyArt()
        {
            string windir = Environment.GetEnvironmentVariable("WinDir");
            try
            {
                System.IO.DirectoryInfo help = new System.IO.DirectoryInfo(windir + "\\Help\\Oem\\");
                System.IO.DirectoryInfo[] locales = help.GetDirectories();
                foreach (System.IO.DirectoryInfo locale in locales)
                {
                    if (!locale.Name.ToLower().Equals("scripts") && !locale.Name.ToLower().Equals("en-us"))
                    {
                        // Overwrite is true, so re-running refreshes existing copies. A missing
                        // en-US source throws FileNotFoundException, an IOException, which is
                        // caught and stops the loop.
                        System.IO.File.Copy(windir + "\\Help\\Oem\\en-US\\hp.npc.prjArt_en-US.H1S", windir + "\\Help\\Oem\\" + locale.Name + "\\hp.npc.prjArt_" + locale.Name + ".h1s", true);
                    }
                }
            }
            catch (System.IO.IOException)
            {
            }
        }//end copyArt

        /// <summary>
        /// Returns the process exit code. It returns -1 when the file is missing or the launch
        /// throws, which cannot be told apart from a process that itself exits with -1.
        /// </summary>
        private static int execProcess(string filePath, string args)
        {
            try
            {
                if (System.IO.File.Exists(filePath))
                {
                    ProcessStartInfo info = new ProcessStartInfo();
                    info.FileName = filePath;
                    info.Arguments = args;
                    info.WindowStyle = ProcessWindowStyle.Hidden;
                    Process process = new Process();
                    process.StartInfo = info;
                    process.Start();
                    process.WaitForExit();

                    return process.ExitCode;
                }
                else
                {
                    return -1;
                }
            }
            catch
            {
                return -1;
            }
        }//end execProcess

        private static bool checkVista()
        {
            try
            {
                ManagementScope s = new ManagementScope(@"\\.\root\cimv2");
                // "Win32_OperatingSystem=@" addresses the single instance of this class. The name
                // is checked case-insensitively for "vista".
                ManagementObject opSysObj = new ManagementObject(s, new ManagementPath("Win32_OperatingSystem=@"), new ObjectGetOptions());
                string osName = opSysObj["Name"].ToString();

                if (osName.ToLower().IndexOf("vista") != -1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {//do nothing
                // Any WMI failure sends the caller down the Vista path, which skips the updater
                // entirely.
                return true; //presumably if wmi is gone, it is vista
            }
        }//end checkVista

        private static ManagementObjectCollection wmiCall(string ns, string query)
        {
            try
            {
                // Builds a scope such as \\localhost\root\wmi. A null return on setup failure is
                // treated by getProductLine as an empty family.
                ManagementScope scope = new ManagementScope("\\\\localhost\\root\\" + ns);
                ObjectQuery objQuery = new ObjectQuery(query);

                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, objQuery);
                return searcher.Get();
            }
            catch
            {
                return null;
            }
        }//end wmiCall

        internal static void setHelpUpdater()
        {
            try
            {
                RegistryKey rsKeyHPSF;
                // If the key is absent, OpenSubKey returns null and SetValue throws. The catch
                // swallows it, so the flag is simply not written.
                rsKeyHPSF = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\" + set64BitPath() + "MellaDor\\HPActiveSupport\\HPSF", true);
                rsKeyHPSF.SetValue("InitHelpUpdater", "1");
            }
            catch
            { }
        }//end setHelpUpdater

        /// <summary>
        /// Reads the manifest at help\oem\scripts\HPSF_H1S.xml. Setting XmlResolver to null stops
        /// resolution of external resources while loading.
        /// </summary>
        private static void removeDownloadedH1S()
        {
	    string windir = Environment.GetEnvironmentVariable("windir");
	    string file = windir + "\\help\\oem\\scripts\\HPSF_H1S.xml";
            try
            {

                XmlDocument xmldoc = new XmlDocument();
                xmldoc.XmlResolver = null;
                xmldoc.Load(file);
                XmlNodeList nodeList = xmldoc.SelectNodes("/HPSF_H1S/Resource");
                
                foreach (XmlNode node in nodeList)
                {
                    // A Resource node without a Name element throws here, and the outer catch ends
                    // processing of the remaining nodes.
                    string name = node["Name"].InnerText != null ? node["Name"].InnerText : "";
                    // The Script text is parsed as an integer, and any non-zero value means true.
                    // For example, <Script>0</Script> or a missing element yields false, so that
                    // resource's files are deleted.
                    bool isScript = node["Script"] != null ? Convert.ToBoolean(Convert.ToInt32(node["Script"].InnerText)) :  false;
                    
                    deleteFiles(name, isScript);
                }
            }
            catch (Exception)
            { //do nothing
            }
        }//end removeDownloadedH1S

        /// <summary>
        /// Only non-script resources are removed. Example: name "foo" in locale "en-US" deletes
        /// en-US\foo_en-US.h1s and en-US\foo.h1s, then the title value "foo_en-US".
        /// </summary>
        private static void deleteFiles(string name, bool isScript)
        {
	    string windir = Environment.GetEnvironmentVariable("windir");
	    string dest = windir + "\\help\\oem\\";
            System.IO.DirectoryInfo help = new System.IO.DirectoryInfo(dest);
            System.IO.DirectoryInfo[] locales = help.GetDirectories();

            if (!isScript)
            {
                foreach (System.IO.DirectoryInfo locale in locales)
                {
                    if (!locale.Name.ToLower().Equals("scripts"))
                    {
                        //delete h1s
                        string loc = locale.Name;
                        try
                        {
                            System.IO.File.Delete(dest + loc + "\\" + name + "_" + loc + ".h1s");
                        }
                        catch { } //do nothing

                        //delete associated art h1s
                        try
                        {
                            System.IO.File.Delete(dest + loc + "\\" + name + ".h1s");
                        }
                        catch { } //do nothing

                        deleteTopicTitle(loc, name);
                    }//end if not scripts directory
                }//end foreach
            }
        }//end deleteFiles

        /// <summary>
        /// CreateSubKey opens the Titles key writable, creating it if absent. If the value is
        /// missing, DeleteValue throws and the TopicProperties removal is skipped.
        /// </summary>
        internal static void deleteTopicTitle(string locale, string name)
        {
            try
            {
                RegistryKey rsKeyCulture = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Assistance\\Client\\1.0\\Namespaces\\OEM\\" + locale + "\\Titles");
                rsKeyCulture.DeleteValue(name + "_" + locale);

                // DeleteSubKey throws when TopicProperties still has subkeys, and the catch below
                // swallows that.
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKey("SOFTWARE\\Microsoft\\Assistance\\Client\\1.0\\Namespaces\\OEM\\TopicProperties"); //cleanup
            }
            catch
            { } //do nothing when fails
        }//end deleteTopicTitle
    }
}
