// Stand-in for Windows' reg.exe, which Linux lacks: `reg import FILE` only, written through
// Microsoft.Win32.Registry, which under Mono keeps HKEY_LOCAL_MACHINE in the folder named by
// MONO_REGISTRY_PATH. It reads the syntax of HPHASUtil's .reg files and no more: the header line,
// [HKEY_LOCAL_MACHINE\key], "name"="value" and "name"=-.
using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Reg
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2 || !args[0].Equals("import", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("ERROR: Invalid syntax. Usage: reg import FILE");
                return 1;
            }
            if (!File.Exists(args[1]))
            {
                Console.Error.WriteLine("ERROR: Error opening the file " + args[1]);
                return 1;
            }
            RegistryKey key = null;
            try
            {
                foreach (string line in File.ReadAllLines(args[1]))
                {
                    Match m;
                    if (line.Trim().Length == 0 || line == "Windows Registry Editor Version 5.00")
                    {
                        continue;
                    }
                    // Only HKEY_LOCAL_MACHINE keys are read; another hive, a [-key] deletion or a
                    // dword or hex value falls to the error below and ends the import with exit 1,
                    // while reg.exe imports them.
                    if ((m = Regex.Match(line, @"^\[HKEY_LOCAL_MACHINE\\(.+)\]$")).Success)
                    {
                        key?.Close();
                        key = Registry.LocalMachine.CreateSubKey(m.Groups[1].Value);
                    }
                    else if (key != null && (m = Regex.Match(line, "^\"([^\"]+)\"=(\"([^\"]*)\"|-)$")).Success)
                    {
                        if (m.Groups[3].Success)
                        {
                            key.SetValue(m.Groups[1].Value, m.Groups[3].Value);
                        }
                        else
                        {
                            key.DeleteValue(m.Groups[1].Value, false);
                        }
                    }
                    else
                    {
                        Console.Error.WriteLine("ERROR: Cannot read the line: " + line);
                        return 1;
                    }
                }
            }
            finally
            {
                key?.Close();
            }
            return 0;
        }
    }
}
