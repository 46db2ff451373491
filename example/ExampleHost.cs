// Example host: does the migration host's part for the plug-in, on the installed products.
// Usage: ExampleHost <source product registry root key>, or ExampleHost --help
using System;
using System.Collections;
using System.IO;
using Autodesk.AutoCAD.CustomMigrator;
using Autodesk.AutoCAD.Customization;
using VerticalAdMigrator;

public static class ExampleHost
{
    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: ExampleHost <source product registry root key> | --help");
            return 2;
        }
        if (args[0] == "--help")
        {
            VertAdMigrator.VerticalHelp(null, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Help", "AdMigrator.htm"), "MigrateCustomSettings");
            return 0;
        }
        string sourceKey = args[0];

        string[] profiles = VertAdMigrator.GetProfiles(sourceKey);
        VertAdMigrator.PreProcess(sourceKey, new ArrayList());
        // PreProcess publishes the running (target) product's registry root key as ProductRegRoot.
        string targetKey = Environment.GetEnvironmentVariable("ProductRegRoot");
        var log = new ConsoleLog();

        if (VertAdMigrator.SupportToolPaletteMigration())
        {
            foreach (string profile in profiles)
                VertAdMigrator.GetProfileStorageMigrator(log, sourceKey, targetKey, profile).Migrate();
        }

        var sourceCS = new CustomizationSection(MigUtil.GetRoamableRootFolder(sourceKey) + "Support/acadm.cuix");
        var targetCS = new CustomizationSection(MigUtil.GetRoamableRootFolder(targetKey) + "Support/acadm.cuix");
        VertAdMigrator.GetRibbonMigrator(sourceCS, targetCS, log).Migrate();

        VertAdMigrator.Start();
        Console.WriteLine("Migration log: " + MigUtil.GetRoamableRootFolder(targetKey) + "Migration\\ammigration.xml");
        return 0;
    }

    /// <summary>The host's log, on the console.</summary>
    private class ConsoleLog : IFileLog
    {
        public void Log(string message)
        {
            Console.WriteLine(message);
        }
    }
}
