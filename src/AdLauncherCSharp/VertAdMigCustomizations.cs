namespace VerticalAdMigrator
{
  using Autodesk.AutoCAD.ApplicationServices;
  using Autodesk.AutoCAD.Configuration;
  using Autodesk.AutoCAD.CustomMigrator;
  using Autodesk.AutoCAD.DatabaseServices;
  using Autodesk.AutoCAD.Geometry;
  using Microsoft.Win32;
  using System;
  using System.IO;
  using System.Linq;

  using Autodesk.AutoCAD.ResetSettings;
  using System.Diagnostics;
  using Autodesk.AutoCAD.ADMigrator;

  // Content migration
  internal class VertProfileStorageMigrator : ProfileStorageMigrator
  {
    public VertProfileStorageMigrator(IFileLog logger, string srcRegRootKey, string dstRegRootKey, string profileName)
      : base(logger, srcRegRootKey, dstRegRootKey, profileName)
    { }

    /// <summary>
    /// Customized
    /// </summary>
    public static bool isPureAutoCADProfile(string strProdRegKey, string strProfile)
    {
      // Defaults to true when the profile key or the IsPureAcadProfile value is missing. Only a
      // value that reads exactly "0" marks the profile as non-AutoCAD.
      bool isPureAutoCad = true; // AutoCAD copy pure autocad type profiles
      string subKeyPath = Path.Combine(strProdRegKey, "Profiles", strProfile);
      RegistryKey profileKey = Registry.CurrentUser.OpenSubKey(subKeyPath);
      if (profileKey == null)
        return isPureAutoCad;

      object pureAcadProfileKey = profileKey.GetValue("IsPureAcadProfile");
      if (pureAcadProfileKey != null)
      {
        // For other type of profiles APCProfile Autocad Architexture Etc
        // Registry entry exists and Its value is 0
        if (pureAcadProfileKey.ToString() == "0")
          isPureAutoCad = false;
      }
      profileKey.Close();
      return isPureAutoCad;
    }

    /// <summary>
    /// A profile counts as shipped only if its key exists under HKLM. Profiles that exist only
    /// under HKCU return false.
    /// </summary>
    public static bool isShippedProfile(string strProdRegKey, string strProfile)
    {
      bool bShipped = false;
      // "{0}\\AutoCAD\\{1}\\R19.1\\zhs-CN\\Profiles"
      string subKeyPath = Path.Combine(strProdRegKey, "Profiles", strProfile);
      RegistryKey profileKey = Registry.LocalMachine.OpenSubKey(subKeyPath);
      if (profileKey != null)
      {
        bShipped = true;
        profileKey.Close();
      }
      return bShipped;
    }

    /// <summary>
    /// get the profile folder customized by the vertical product
    /// </summary>
    protected override string GetShippedProfileStorage()
    {
      // customization added for the new content profile format(non-autocad type)
      // detect new content profile and pick from shipped folder instead of cachechart
      // Check if it is not an AutoCAD type profile and check if it is not a user profile
      if (!isPureAutoCADProfile(DstProdRegKey, ProfileName) && isShippedProfile(DstProdRegKey, ProfileName))
      {
        // Get the UserDataCache
        string sFolder = MigUtil.GetUserDataCacheFolder(DstProdRegKey);
        if (!string.IsNullOrEmpty(sFolder))
        {
          // The result has the form <UserDataCache>\<language folder>\Support\Profiles\<storage
          // name of ProfileName>.
          return Path.Combine(Path.Combine(sFolder, MigUtil.GetProductLanguageFolder() + "\\Support\\Profiles"), ProfileUtil.ProfileNameToStorageFullName(ProfileName));
        }
      }
      // Reached for pure AutoCAD profiles, user-only profiles, or an empty UserDataCache folder.
      return base.GetShippedProfileStorage(); // the base method will get the shipped profile.
    }
  }

  internal class VertResetSettingsLauncher : ResetSettingsLauncher
  {

    public VertResetSettingsLauncher(bool silentMode,
      ExportSettingsArg backupSettings)
        : base(silentMode, backupSettings)
    {
    }

    #region Launch product
    /// <summary>
    /// Starts acad.exe with the default profile from HKLM. A missing key, a missing executable or
    /// any exception falls through to the base launch.
    /// </summary>
    protected override void LaunchProduct()
    {
      try
      {
        string strProfile = "";
        using RegistryKey appKey = Registry.LocalMachine.OpenSubKey(StartupEnv.ProductRegRootKey);
        if (null != appKey)
        {
          using RegistryKey profileKey = appKey.OpenSubKey("Profiles");
          if (null != profileKey)
          {
            strProfile = (String)profileKey.GetValue("default");

            // Returning here keeps the base launch from starting the product a second time.
            if (launchVerticalProduct(strProfile))
              return;
          }
        }
      }
      catch (Exception)
      { }
      base.LaunchProduct();
    }

    /// <summary>
    /// Vertical Specific
    /// </summary>
    /// <param name="profile"></param>
    /// <returns></returns>
    private bool launchVerticalProduct(string profile)
    {
      // Returning false when the executable is absent lets the caller fall back to
      // base.LaunchProduct.
      string strExe = Path.Combine(MigUtil.GetAppInstallDir(StartupEnv.ProductRegRootKey), "acad.exe");
      if (!File.Exists(strExe))
        return false;

      ProcessStartInfo pInfo = new ProcessStartInfo(strExe);
      pInfo.ArgumentList.Add("/p");
      // A null profile becomes an empty argument, so "/p" is always followed by a value.
      pInfo.ArgumentList.Add(profile ?? "");

      Process.Start(pInfo);
      return true;
    }
    #endregion
  }
}
