// Example host: does the migration host's part for the plug-in, on the installed products.
// Usage: ExampleHost <source product registry root key>
using System;
using System.Collections;
using Autodesk.AutoCAD.CustomMigrator;
using VerticalAdMigrator;

public static class ExampleHost
{
    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: ExampleHost <source product registry root key>");
            return 2;
        }
        string sourceKey = args[0];

        VertAdMigrator.PreProcess(sourceKey, new ArrayList());
        VertAdMigrator.Start();

        // PreProcess publishes the running (target) product's registry root key as ProductRegRoot.
        string targetKey = Environment.GetEnvironmentVariable("ProductRegRoot");
        Console.WriteLine("Migration log: " + MigUtil.GetRoamableRootFolder(targetKey) + "Migration\\ammigration.xml");
        return 0;
    }
}
