// Stand-in for two installed AutoCAD Mechanical releases (the products cannot be had here): lays out
// a source (R24.0) and a target (R24.1) installation under a folder you give it: the registry keys
// and values that the plug-in and the host stand-in read, the products' folders and a few user
// files with the profiles' storage and the ribbon's CUI file, and in the target's install folder its identity.ini and the plug-in's AmAdMigrator.xml.
// Usage: AcmInstallation <folder>   (prints the source product's registry root key)
using System;
using System.IO;
using Microsoft.Win32;

public static class StandInInstallation
{
    public const string SourceKey = @"Software\Autodesk\AutoCAD\R24.0\ACAD-4105:409";
    public const string TargetKey = @"Software\Autodesk\AutoCAD\R24.1\ACAD-5105:409";

    public static int Main(string[] args)
    {
        Lay(args[0]);
        Console.WriteLine(SourceKey);
        return 0;
    }

    /// <summary>Lays out both products anew; gives the target's install folder, that of the running product.</summary>
    public static string Lay(string folder)
    {
        folder = Path.GetFullPath(folder).TrimEnd('/') + "/";
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
        LayProduct(folder + "source/", SourceKey, "2021", "R24.0");
        string install = LayProduct(folder + "target/", TargetKey, "2022", "R24.1");
        File.WriteAllText(install + "identity.ini", "[Product]\nProductRegistryRootKey=" + TargetKey + "\n");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AmAdMigrator.xml"), install + "AmAdMigrator.xml");
        return install;
    }

    // The users' ribbon in the plain CUI form of stubs/Customization.cs: the source's is customized,
    // the target's has the new release's element IDs (src/addon/ACADM/VertAdMigratorUidMapping.xml).
    private const string SourceCui = @"<CustomizationSection>
  <RibbonPanels>
    <RibbonPanel UID=""ACM_Panel_Content"" Name=""Content (mine)"" Revision=""1"">
      <RibbonItem UID=""ACM_Btn_Shaft"" Name=""Shaft Generator"" />
      <RibbonItem UID=""MY_Btn_Bolt"" Name=""My Bolt Macro"" />
    </RibbonPanel>
    <RibbonPanel UID=""MY_Panel_Tools"" Name=""My Tools"" Revision=""1"" />
  </RibbonPanels>
  <RibbonTabs>
    <RibbonTab UID=""ACM_Tab_Home2D"" Name=""Home (mine)"" Revision=""1""><PanelRef Panel=""ACM_Panel_Content"" /><PanelRef Panel=""MY_Panel_Tools"" /></RibbonTab>
  </RibbonTabs>
  <ContextualTabStates>
    <ContextualTabState UID=""ACM_CTS_PartReference"" Name=""Parts (mine)"" Revision=""1"" />
  </ContextualTabStates>
</CustomizationSection>";

    private const string TargetCui = @"<CustomizationSection>
  <RibbonPanels>
    <RibbonPanel UID=""ACM_Panel_ContentLibrary"" Name=""Content"" Revision=""3"">
      <RibbonItem UID=""ACM_Btn_Shaft"" Name=""Shaft Generator"" Revision=""3"" />
      <RibbonItem UID=""ACM_Btn_Library"" Name=""Content Library"" Revision=""3"" />
    </RibbonPanel>
  </RibbonPanels>
  <RibbonTabs>
    <RibbonTab UID=""ACM_Tab_Home"" Name=""Home"" Revision=""3""><PanelRef Panel=""ACM_Panel_ContentLibrary"" /></RibbonTab>
  </RibbonTabs>
  <ContextualTabStates>
    <ContextualTabState UID=""ACM_CTS_Parts"" Name=""Parts"" Revision=""3"" />
  </ContextualTabStates>
</CustomizationSection>";

    /// <summary>Folders end in "/", as the plug-in appends names to them.</summary>
    private static string LayProduct(string root, string key, string year, string release)
    {
        string install = root + "install/", roaming = root + "roaming/", local = root + "local/";
        foreach (string dir in new[] { install, roaming + "Support", local + "Support", local + "Template", local + "Acadm\\Template" })
            Directory.CreateDirectory(dir);
        File.WriteAllText(roaming + "Support/acadm.pgp", "aliases of " + year);
        File.WriteAllText(local + "Support/acadm.mnr", "menu resources of " + year);
        File.WriteAllText(local + "Acadm\\Template/ACM_ISO.dwt", "ISO template of " + year);
        Directory.CreateDirectory(roaming + "Support/Profiles/<<ACADMPP>>");
        File.WriteAllText(roaming + "Support/Profiles/<<ACADMPP>>/Profile.aws", year == "2021"
            ? "<StorageRoot><ToolPaletteScheme Name=\"Mechanical 2021\" /><AuthorPaletteScheme Name=\"My Tools\" /><AcApData><ToolsInfo Catalog=\"My Catalog\" /></AcApData></StorageRoot>"
            : "<StorageRoot><ToolPaletteScheme Name=\"Mechanical 2022\" /><AcApData /></StorageRoot>");

        File.WriteAllText(roaming + "Support/acadm.cuix", year == "2021" ? SourceCui : TargetCui);

        Registry.LocalMachine.DeleteSubKeyTree(key, false);
        using (RegistryKey product = Registry.LocalMachine.CreateSubKey(key))
        {
            product.SetValue("ProductName", "AutoCAD Mechanical " + year);
            product.SetValue("ProductNameGlob", "AutoCAD Mechanical " + year);
            product.SetValue("AcadLocation", root + "install");
        }
        Registry.CurrentUser.DeleteSubKeyTree(key, false);
        using (RegistryKey product = Registry.CurrentUser.CreateSubKey(key))
        {
            product.SetValue("RoamableRootFolder", roaming);
            product.SetValue("LocalRootFolder", local);
            product.SetValue("AllUsersFolder", root + "allusers/" + release + "/");
            product.SetValue("PublicFolder", root + "public/" + release + "/");
            using (RegistryKey profile = product.CreateSubKey(@"Profiles\<<ACADMPP>>"))
            {
                profile.CreateSubKey("Acadm").SetValue("Version", "ACM" + year);
                profile.CreateSubKey("Mcad").SetValue("Version", "MCAD" + year);
                profile.CreateSubKey("General").SetValue("WSCURRENT", "Mechanical");
                profile.CreateSubKey("Drawing Window").SetValue("ModelBackground", year == "2021" ? "33,40,48" : "255,255,255");
                if (year == "2021")
                    profile.OpenSubKey("General", true).SetValue("ToolPalettePath", roaming + "Support/ToolPalette");
            }
        }
        return install;
    }
}
