/*
 * Tests run HPHASUtil.exe end to end under mono and check only what it leaves behind. Each test
 * fakes a machine in its own scratch folder: Windows and Temp folders passed through environment
 * variables, a WMI repository file giving the OS name and system family, and a Mono registry
 * folder. Start launches any process with that environment and the reg stub first on PATH. Import
 * seeds registry keys through the reg stub, and Value reads the keys back from Mono's files. xUnit
 * builds a new instance for each test, so the constructor and Dispose wrap every test in a fresh
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

// Each test starts HPHASUtil.exe with mono in a scratch folder laid out as ../shared/HOST.md says:
// a Windows path that the program builds is one file name here, and a folder that it lists is real.
public class JobTests : IDisposable
{
    /// <summary>
    /// Win32_OperatingSystem Name values in WMI's form, with the caption, Windows folder and
    /// partition joined by '|'; tests pass one of them to Run as the OS.
    /// </summary>
    const string Vista = "Microsoft Windows Vista Home Premium |C:\\Windows|\\Device\\Harddisk0\\Partition1";
    const string XP = "Microsoft Windows XP Professional|C:\\WINDOWS|\\Device\\Harddisk0\\Partition1";

    /// <summary>
    /// A field initializer, so each test instance gets its own uniquely named folder under the
    /// system temp folder.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("hphasutil").FullName;
    /// <summary>
    /// A backslash path appended to Win is one file name directly in dir, e.g.
    /// dir/win\help\HelpUpdate.txt; dir/win itself exists only if something creates it.
    /// </summary>
    string Win => dir + "/win";
    string Temp => dir + "/temp";

    public JobTests()
    {
        // Mono starts the updater written to <Temp>\HPHelpUpdater.exe from <Temp>/HPHelpUpdater.exe
        Directory.CreateDirectory(Temp);
        File.CreateSymbolicLink(Temp + "/HPHelpUpdater.exe", Temp + @"\HPHelpUpdater.exe");
    }

    /// <summary>
    /// The recursive delete also removes the registry folder and wmi.xml.
    /// </summary>
    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Single throws unless the test assembly carries exactly one AssemblyMetadata attribute with
    /// this key; "reg" names the reg stub's folder and "HPHASUtil" the program's path.
    /// </summary>
    static string Metadata(string key) =>
        typeof(JobTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;

    int Start(string program, string args, string os = null, string family = null)
    {
        // With no os, no wmi.xml is written, so the WMI stub throws as an unreachable WMI would,
        // unless an earlier Start in the same test left the file.
        if (os != null)
        {
            new XElement("Repository",
                new XElement("Namespace", new XAttribute("Name", @"root\wmi"),
                    new XElement("MS_SystemInformation", new XAttribute("SystemFamily", family))),
                new XElement("Namespace", new XAttribute("Name", @"root\cimv2"),
                    new XElement("Win32_OperatingSystem", new XAttribute("Name", os)))).Save(dir + "/wmi.xml");
        }
        // Standard error is redirected and read to the end before WaitForExit, so a full pipe
        // cannot stall the child; its text is discarded.
        var info = new ProcessStartInfo(program, args) { WorkingDirectory = dir, RedirectStandardError = true };
        // Environment variable names are case-sensitive on Linux, so every spelling is set to make
        // any of them resolve to Win.
        foreach (string name in new[] { "WinDir", "Windir", "windir" })
        {
            info.Environment[name] = Win;
        }
        info.Environment["Temp"] = Temp;
        info.Environment["MONO_REGISTRY_PATH"] = dir + "/registry";
        info.Environment["WMI_REPOSITORY"] = dir + "/wmi.xml";
        // The reg stub's folder comes first on PATH, so a reg started by name resolves to the
        // stub.
        info.Environment["PATH"] = Metadata("reg") + ":" + Environment.GetEnvironmentVariable("PATH");
        using var process = Process.Start(info);
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode;
    }

    int Run(string args, string os = null, string family = null) =>
        Start("mono", "\"" + Metadata("HPHASUtil") + "\" " + args, os, family);

    /// <summary>
    /// Writes a .reg file holding one key and its "name"="value" or "name"=- lines, then imports
    /// it; a line the stub rejects makes it exit 1 and fails the assert.
    /// </summary>
    void Import(string key, params string[] values)
    {
        File.WriteAllLines(dir + "/input.reg", new[] { "Windows Registry Editor Version 5.00", "[HKEY_LOCAL_MACHINE\\" + key + "]" }.Concat(values));
        Assert.Equal(0, Start(Metadata("reg") + "/reg", "import input.reg"));
    }

    /// <summary>
    /// Mono keeps each key as a folder of lowercased names; e.g. the HPSF key is read from
    /// registry/LocalMachine/software/mellador/hpactivesupport/hpsf/values.xml. Gives null when the
    /// file or value is missing.
    /// </summary>
    string Value(string key, string name)
    {
        string file = dir + "/registry/LocalMachine/" + key.ToLowerInvariant().Replace('\\', '/') + "/values.xml";
        return File.Exists(file) ? (string)XDocument.Load(file).Root.Elements("value").SingleOrDefault(v => (string)v.Attribute("name") == name) : null;
    }

    string Hpsf(string name) => Value(@"SOFTWARE\MellaDor\HPActiveSupport\HPSF", name);

    [Fact]
    public void InstallOnVistaImportsTheProductLineAndCopiesTheArtToEachLocale()
    {
        foreach (string locale in new[] { "en-US", "de-DE", "scripts" })
        {
            // The folder the program lists is dir/win\Help\Oem\, a single name ending in a
            // backslash, with a real subfolder per locale; the files in a locale are again single
            // names in dir.
            Directory.CreateDirectory(Win + @"\Help\Oem\" + "/" + locale);
        }
        File.WriteAllText(Win + @"\Help\Oem\en-US\hp.npc.prjArt_en-US.H1S", "art");

        // Per these tests, family 103C_5336AN gives ProductLine NPC, 103C_53316J gives CPC, and
        // 103C_5336A gives Default.
        Assert.Equal(0, Run("/hasinstall", Vista, "103C_5336AN HP Pavilion dv6000"));

        Assert.Equal("NPC", Hpsf("ProductLine"));
        // The art exists only for en-US, and each other locale expects a copy renamed to its own
        // locale with a lowercase h1s extension, except scripts.
        Assert.Equal("art", File.ReadAllText(Win + @"\Help\Oem\de-DE\hp.npc.prjArt_de-DE.h1s"));
        Assert.False(File.Exists(Win + @"\Help\Oem\scripts\hp.npc.prjArt_scripts.h1s"));
        Assert.Empty(Directory.GetFiles(dir, "*.reg"));
    }

    [Fact]
    public void InstallOnXPWithAHelpUpdateRunsTheUpdater()
    {
        File.WriteAllText(Win + @"\help\HelpUpdate.txt", "");

        // The updater stub always exits 1, yet the program is expected to return 0, delete the
        // marker file and the written updater, and set InitHelpUpdater to 1.
        Assert.Equal(0, Run("/hasinstall", XP, "103C_53316J HP Compaq"));

        Assert.False(File.Exists(Win + @"\help\HelpUpdate.txt"));
        Assert.Equal("CPC", Hpsf("ProductLine"));
        Assert.Equal("1", Hpsf("InitHelpUpdater"));
        Assert.False(File.Exists(Temp + @"\HPHelpUpdater.exe"));
    }

    [Fact]
    public void CleanInstallOnXPMovesTheDownloadedHelpWithoutOverwriting()
    {
        // The program's C:\NPCHelp is relative here, so it lands as a folder named C:\NPCHelp in
        // the working folder dir.
        Directory.CreateDirectory(dir + @"/C:\NPCHelp/old");
        File.WriteAllText(dir + @"/C:\NPCHelp/old/old.h1s", "");
        File.WriteAllText(Win + @"\Help\HelpConfig.xml", "");
        Directory.CreateDirectory(Temp + @"\HPHelp" + "/de-DE");
        File.WriteAllText(Temp + @"\HPHelp" + "/de-DE/new.h1s", "downloaded");
        File.WriteAllText(Temp + @"\HPHelp" + "/de-DE/kept.h1s", "downloaded");
        // Names are case-sensitive here, so \help\oem and \Help\HelpConfig.xml must match the
        // program's casing exactly.
        File.WriteAllText(Win + @"\help\oem\de-DE\kept.h1s", "installed");

        Assert.Equal(0, Run("/hasinstall", XP, "103C_53316J HP Compaq"));

        Assert.Equal("downloaded", File.ReadAllText(Win + @"\help\oem\de-DE\new.h1s"));
        Assert.Equal("installed", File.ReadAllText(Win + @"\help\oem\de-DE\kept.h1s"));
        Assert.False(Directory.Exists(dir + @"/C:\NPCHelp"));
        Assert.False(File.Exists(Win + @"\Help\HelpConfig.xml"));
    }

    [Fact]
    public void CleanupRemovesTheProductLineAndTheDownloadedTopics()
    {
        const string titles = @"SOFTWARE\Microsoft\Assistance\Client\1.0\Namespaces\OEM\de-DE\Titles";
        Import(@"SOFTWARE\MellaDor\HPActiveSupport\HPSF", "\"ProductLine\"=\"CPC\"");
        Import(titles, "\"hp.topic_de-DE\"=\"Topic\"", "\"hp.script_de-DE\"=\"Script\"");
        Directory.CreateDirectory(Win + @"\help\oem\" + "/de-DE");
        // The hp.topic resource has Script 0, so both of its files and its Titles value are
        // expected gone; hp.script has Script 1, so its file and value stay.
        foreach (string file in new[] { "hp.topic_de-DE.h1s", "hp.topic.h1s", "hp.script_de-DE.h1s" })
        {
            File.WriteAllText(Win + @"\help\oem\de-DE\" + file, "");
        }
        // Mono's XmlDocument.Load reads the path as a URL: its backslashes are separators
        Directory.CreateDirectory(Win + "/help/oem/scripts");
        File.WriteAllText(Win + "/help/oem/scripts/HPSF_H1S.xml",
            "<HPSF_H1S><Resource><Name>hp.topic</Name><Script>0</Script></Resource>" +
            "<Resource><Name>hp.script</Name><Script>1</Script></Resource></HPSF_H1S>");

        Assert.Equal(0, Run("/hascleanup", XP, "103C_53316J HP Compaq"));

        Assert.Null(Hpsf("ProductLine"));
        Assert.False(File.Exists(Win + @"\help\oem\de-DE\hp.topic_de-DE.h1s"));
        Assert.False(File.Exists(Win + @"\help\oem\de-DE\hp.topic.h1s"));
        Assert.Null(Value(titles, "hp.topic_de-DE"));
        Assert.True(File.Exists(Win + @"\help\oem\de-DE\hp.script_de-DE.h1s"));
        Assert.Equal("Script", Value(titles, "hp.script_de-DE"));
        Assert.Equal("1", Hpsf("InitHelpUpdater"));
    }

    [Fact]
    public void NoOrAnotherArgumentDoesNothing()
    {
        File.WriteAllText(Win + @"\help\HelpUpdate.txt", "");
        // Snapshots every entry under dir, so any file or folder the two runs add or remove,
        // including a registry folder, fails the test.
        string[] before = Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories);

        Assert.Equal(0, Run(""));
        Assert.Equal(0, Run("/other"));

        Assert.Equal(before, Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void AnUnknownFamilyOrNoWmiGivesTheDefaultSettings()
    {
        File.WriteAllText(Win + @"\help\HelpUpdate.txt", "");

        // Without wmi.xml, the program is expected to exit 0, write ProductLine Default, and leave
        // HelpUpdate.txt and InitHelpUpdater untouched.
        Assert.Equal(0, Run("/hasinstall"));

        Assert.Equal("Default", Hpsf("ProductLine"));
        Assert.Null(Hpsf("InitHelpUpdater"));
        Assert.True(File.Exists(Win + @"\help\HelpUpdate.txt"));

        // Clears the first run's registry, so the Default read afterwards can only come from the
        // second run.
        Directory.Delete(dir + "/registry", true);
        Assert.Equal(0, Run("/hasinstall", Vista, "103C_5336A"));

        Assert.Equal("Default", Hpsf("ProductLine"));
    }
}
