using System;
using CALSANEX.Technical.History.PackageBuilder;

namespace PackageBuilderExample
{
    // Usage: PackageBuilderExample <package name>; writes <package name>.dtsx and ZBILAB.History.dtsx in the current folder.
    class Program
    {
        static void Main(string[] args)
        {
            new SimpleExport(args[0]);
            Console.WriteLine("saved " + args[0] + ".dtsx");
            new MulticastExport().Export();
            Console.WriteLine("saved ZBILAB.History.dtsx");
        }
    }
}
