// Stand-in for HP's help updater (HPHelpUpdater.exe), HP's own program, which cannot be had.
// HPHASUtil embeds it and runs it with HPTCE. HP's help update service cannot be reached from
// here, so it says so and fails, whatever its argument.
using System;

namespace HPHelpUpdater
{
    class Program
    {
        static int Main(string[] args)
        {
            Console.Error.WriteLine("HPHelpUpdater: HP's help update service cannot be reached.");
            return 1;
        }
    }
}
