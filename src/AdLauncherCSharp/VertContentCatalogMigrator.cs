/*
 * Migrates content-catalog part files and registry values as described by a
 * VertContentCatalogMigratorConfig. RunMigrate builds a core object and walks every action of
 * every group in order: file actions copy part XML files, with their preview image and drawing,
 * from a source folder tree into a destination tree, and registry actions add values that don't
 * exist yet. Once all actions are done, each registry key touched by a registry action has its
 * pathN values renumbered into an unbroken zero-based run. Part reads its fields with XPath
 * expressions that are compiled once and cached in a static array shared by all Part objects.
 * FileLog writes only when a registry flag turns logging on.
 */
namespace VerticalAdMigrator
{
  using Autodesk.AutoCAD.CustomMigrator;
  using Microsoft.Win32;
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Security.AccessControl;
  using System.Security.Principal;
  using System.Text;
  using System.Windows.Forms;
  using System.Xml.XPath;

  /// <summary>
  /// This is the main class that needs to be customized by vertical products.
  /// </summary>
  public class VertContentCatalogMigratorCore : IDisposable
  {
    /// <summary>
    /// The logger lives as long as the core object and is closed in Dispose; when logging is off
    /// its writer is null, and every Log call does nothing.
    /// </summary>
    protected FileLog TheLogger = new FileLog();

    /// <summary>
    /// Constructor
    /// </summary>
    public VertContentCatalogMigratorCore()
    {
    }

    /// <summary>
    /// Implement IDisposable interface checks for and disposes of any owned unmanaged resources.
    /// </summary>
    public void Dispose()
    {
      TheLogger.Close();
    }

    /// <summary>
    /// Run the migration with the input config
    /// </summary>
    /// <param name="config">config for the migration</param>
    /// <returns></returns>
    public static bool RunMigrate(VertContentCatalogMigratorConfig config)
    {
      // The using block closes the log file even when the migration throws.
      using (VertContentCatalogMigratorCore vm = new VertContentCatalogMigratorCore())
      {
        return vm.runMigrate(config);
      }
    }

    private bool runMigrate(VertContentCatalogMigratorConfig config)
    {
      // Saves a copy of the config to disk, but only when the registry logging flag is on.
      VertContentCatalogMigratorCore.FileLog.LogConfig(config);

      // Holds the distinct parent key paths of all registry actions, so that each key is
      // renumbered once, after every action has run.
      List<string> updateRegs = new List<string>();

      // Do actions
      foreach (var item in config.ActionGroups)
      {
        foreach (var action in item.Actions)
        {
          switch (action)
          {
            case VertContentCatalogMigratorConfig.FilesAction filesAction:
              this.MigratePartFiles(filesAction);
              break;
            case VertContentCatalogMigratorConfig.RegAction regAction:
              this.MigrateReg(regAction);

              // get the full path for Autocad support paths
              int i = regAction.Fullname.LastIndexOf('\\');
              // LastIndexOf never returns an index at or past Length, so this test only rules out
              // -1 (no backslash). For example, "HKCU\test\domain\path0" yields
              // "HKCU\test\domain".
              if (0 <= i && i < regAction.Fullname.Length)
              {
                string fullKey = regAction.Fullname.Substring(0, i);
                if (!updateRegs.Contains(fullKey))
                {
                  updateRegs.Add(fullKey);
                }
              }
              break;
            default:
              // Any action that is neither a files nor a registry action shows a message box, and
              // the loop goes on with the next action.
              MessageBox.Show("Incorrect action!");
              break;
          }
        }
      }
      UpdateReg(updateRegs);
      return true;
    }


    /// <summary>
    /// Reorder Support paths in registry
    /// </summary>
    /// <param name="updateRegs"></param>
    protected void UpdateReg(List<string> updateRegs)
    {
      foreach (var p in updateRegs)
      {
        // The text before the first backslash is taken as the hive and dropped. The rest is always
        // opened for writing under HKEY_CURRENT_USER, so "HKCU\test\domain" opens "test\domain".
        int i = p.IndexOf('\\');
        if (0 <= i && i < p.Length)
        {
          string subKey = p.Substring(i + 1);
          using (RegistryKey rKey = Registry.CurrentUser.OpenSubKey(subKey, true))
          {
            if (rKey == null)
            {
              continue;
            }

            // The SortedList orders the entries by their numeric suffix, which keeps the original
            // relative order when the values are renumbered below.
            SortedList<int, Tuple<string, string>> items = new SortedList<int, Tuple<string, string>>();
            foreach (var nameItem in rKey.GetValueNames())
            {
              string name = nameItem.ToUpper();
              int index;
              // TrimStart drops any leading run of the letters P, A, T and H, so "PATH12" parses
              // as 12 and "PATHX" is skipped. "Path03" and "path3" both parse as 3, and only the
              // first one enumerated is kept.
              if (name.StartsWith("PATH", StringComparison.Ordinal) && Int32.TryParse(name.TrimStart("PATH".ToArray()), out index))
              {
                // choose the first pathN
                if (!items.ContainsKey(index))
                {
                  string value = rKey.GetValue(nameItem).ToString();
                  items[index] = new Tuple<string, string>(nameItem, value);
                }
              }
            }

            // All kept values are deleted before any are rewritten, so a new name such as path1
            // cannot overwrite a value that has not been moved yet.
            foreach (var item in items.Values)
            {
              rKey.DeleteValue(item.Item1, false);
            }

            int j, m = items.Values.Count();
            for (j = 0; j < m; j++)
            {
              // For example, Path0, path3 and PATH7 become path0, path1 and path2, with their
              // values in that order.
              string key = $"path{j}";
              var value = items.Values[j].Item2;
              rKey.SetValue(key, value);
            }
          }
        }
      }
    }

    protected void MigrateReg(VertContentCatalogMigratorConfig.RegAction ms)
    {
      // Only the "Append" method does anything; any other method is ignored and is not logged.
      if (ms.Method == "Append")
      {
        // Splits the full name at its last backslash into a key path and a value name:
        // "HKCU\test\domain\path0" gives the key "HKCU\test\domain" and the value "path0".
        int pos = ms.Fullname.LastIndexOf('\\');
        if (0 <= pos && pos < ms.Fullname.Length)
        {
          string subKey = ms.Fullname.Substring(0, pos);
          string keyName = ms.Fullname.Substring(pos + 1);
          if (!string.IsNullOrWhiteSpace(subKey) && !string.IsNullOrWhiteSpace(keyName))
          {
            // An existing value is never overwritten; the clash is logged and the value is left as
            // it was.
            if (Registry.GetValue(subKey, keyName, null) != null)
            {
              TheLogger.LogRegistryValueExists(ms.Fullname);
            }
            else
            {
              Registry.SetValue(subKey, keyName, ms.Value);
            }
            return;
          }
        }
        // Reached when the name has no backslash, or when the key path or the value name is blank.
        TheLogger.LogIncorrectRegistryEntry(ms.Fullname);
      }
    }

    private void MigratePartFiles(VertContentCatalogMigratorConfig.FilesAction ms)
    {
      // Cuts the path at its last backslash. For a folder that ends in a backslash, such as
      // "...\tests\Legacy\", this removes only the trailing separator.
      String sourceAPCFolder = ms.SourceAPC;
      int k = sourceAPCFolder.LastIndexOf('\\');
      if (0 <= k && k < sourceAPCFolder.Length)
      {
        sourceAPCFolder = sourceAPCFolder.Substring(0, k);
      }

      String destAPCFolder = ms.DestinationAPC;
      k = destAPCFolder.LastIndexOf('\\');
      if (0 <= k && k < destAPCFolder.Length)
      {
        destAPCFolder = destAPCFolder.Substring(0, k);
      }

      bool migrateAllSourceParts = ms.MigrateAllSourceParts;
      bool overwriteMigratableParts = ms.OverwriteMigratableParts;
      bool overwriteHighVersionParts = ms.OverwriteHighVersionParts;

      // The folders are compared as exact, case-sensitive strings; if they are equal, there is
      // nothing to migrate.
      if (sourceAPCFolder == destAPCFolder)
      {
        return;
      }

      // Both trees are fully indexed before any copy, so the destination index shows the state
      // before this action began.
      Dictionary<Guid, Part> allSourceParts = new Dictionary<Guid, Part>();
      GetPartFiles(sourceAPCFolder, allSourceParts);

      Dictionary<Guid, Part> allDestParts = new Dictionary<Guid, Part>();
      GetPartFiles(destAPCFolder, allDestParts);

      foreach (var it in allSourceParts)
      {
        Part p = it.Value;
        // A source part is migrated only when all parts are requested or when its own fileMigrate
        // attribute is true.
        if (!(migrateAllSourceParts || p.FileMigrateFlag))
        {
          continue;
        }
        // The same GUID in the destination means the part is replaced, unless the destination part
        // is itself migratable and overwriting such parts is not allowed.
        if (allDestParts.Keys.Contains(p.GUID))
        {
          Part destPart = allDestParts[p.GUID];
          if (!overwriteMigratableParts && destPart.FileMigrateFlag)
          {
            TheLogger.LogCannotMigrateToMigratablePartFile(p.Filename, destPart.Filename);
          }
          else
          {
            // The destination file is renamed to ".del" rather than deleted, so it can be moved
            // back. DoCopyPartFile returns false only when the part can't be reloaded or its image
            // or drawing is missing; copy errors are swallowed and still count as success.
            string removedFileName = DoRemoveFile(destPart.Filename);
            if (!DoCopyPartFile(p, sourceAPCFolder, destAPCFolder))
            {
              // nothing replaced it: bring the destination part back
              File.Move(removedFileName, destPart.Filename);
            }
            else
              TheLogger.LogMigratePartFile(p.Filename);
          }
        }
        else
        {
          // A GUID that is not yet in the destination is copied directly.
          if (DoCopyPartFile(p, sourceAPCFolder, destAPCFolder))
            TheLogger.LogMigratePartFile(p.Filename);
        }
      }
      TheLogger.Flush();
    }

    /// <summary>
    /// Recursively indexes the part XML files under dir by GUID. A missing folder is created and
    /// contributes no parts.
    /// </summary>
    protected void GetPartFiles(string dir, Dictionary<Guid, Part> partDictionary)
    {
      if (!Directory.Exists(dir))
      {
        Directory.CreateDirectory(dir);
        return;
      }

      string[] xmlFiles = Directory.GetFiles(dir, "*.xml");
      foreach (var fn in xmlFiles)
      {
        Part p = new Part();
        // Only the file name, migrate flag and GUID are read here; the image and recipe are loaded
        // later, in DoCopyPartFile. A GUID that fails to parse becomes Guid.Empty, so such files
        // collide with each other as duplicates.
        if (p.LoadFromXML(fn, new Part.Property[] { Part.Property.FileName, Part.Property.FileMigrateFlag, Part.Property.GUID }))
        {
          // The first file found with a GUID wins. Files in a folder are indexed before that
          // folder's subfolders.
          if (partDictionary.Keys.Contains(p.GUID))
          {
            TheLogger.LogDuplicatedPartFile(fn, partDictionary[p.GUID].Filename);
            continue;
          }
          else
          {
            partDictionary.Add(p.GUID, p);
            continue;
          }
        }
        else
        {
          TheLogger.LogIncorrectPartFile(fn);
          continue;
        }
      }
      // go over all folders under this current folder
      foreach (var folder in Directory.GetDirectories(dir))
      {
        // Reparse points such as junctions and symbolic links are not followed, which keeps the
        // recursion from looping through linked folders.
        if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint)
        {
          GetPartFiles(folder, partDictionary);
        }
      }
    }

    /// <summary>
    /// Renames "a.xml" to "a.xml.del". A leftover ".del" file is deleted first because File.Move
    /// fails when the target exists.
    /// </summary>
    protected string DoRemoveFile(string theFileName)
    {
      // renames the file
      string new_file_name = string.Format("{0}.del", theFileName);
      // cannot rename to a existing file, so delete if it already exist
      File.Delete(new_file_name);
      // renames the file
      File.Move(theFileName, new_file_name);
      return new_file_name;
    }

    protected bool DoCopyPartFile(Part part, string sourceAPCFolder, string destAPCFolder)
    {
      // Reloads the same Part object to add its Image and Recipe; the fields that were loaded
      // earlier are kept.
      if (!part.LoadFromXML(part.Filename, new Part.Property[] { Part.Property.Image, Part.Property.Recipe }))
        return false;

      string sourceAPCFileName = part.Filename;
      // Every occurrence of the source root is replaced, so "...\Legacy\sub\door.xml" becomes
      // "...\New\sub\door.xml".
      string destAPCFileName = sourceAPCFileName.Replace(sourceAPCFolder, destAPCFolder);
      string destAPCFileFolderName = Path.GetDirectoryName(destAPCFileName);
      string aFileName = Path.GetFileNameWithoutExtension(sourceAPCFileName);

      // Image and Recipe are resolved against the source root, not against the part file's own
      // folder.
      string sourceImageFileName = Path.Combine(sourceAPCFolder, part.Image);
      if (!File.Exists(sourceImageFileName))
      {
        TheLogger.LogPreviewImageNotFound(sourceImageFileName);
        return false;  // we cannot migrate a part file without image file
      }
      string destImageFileName = Path.Combine(destAPCFolder, part.Image);
      bool isImageFileNameChanged = false;
      // A taken image name is replaced by one built from the part's base name in the part's
      // destination folder. For "door.xml" with a ".png" image, the result is "door.png", or
      // "door1.png" if that name exists too.
      if (File.Exists(destImageFileName))
      {
        destImageFileName = GetSerialFileName(destAPCFileFolderName, aFileName, Path.GetExtension(destImageFileName));
        if (destImageFileName == null)
        {
          throw new Exception(string.Format("Cannot create image files at {0}.", destAPCFileFolderName));
          // assume that we can always get a file name.
        }
        isImageFileNameChanged = true;
      }

      string sourceDrawingFileName = Path.Combine(sourceAPCFolder, part.Recipe);
      if (!File.Exists(sourceDrawingFileName))
      {
        TheLogger.LogDrawingFileNotFound(sourceDrawingFileName);
        return false;  // we cannot migrate a part file without drawing file
      }
      string destDrawingFileName = Path.Combine(destAPCFolder, part.Recipe);
      bool isDrawingFileNameChanged = false;
      // The drawing follows the same renaming rule as the image, using the drawing's own
      // extension.
      if (File.Exists(destDrawingFileName))
      {
        destDrawingFileName = GetSerialFileName(destAPCFileFolderName, aFileName, Path.GetExtension(destDrawingFileName));
        if (destDrawingFileName == null)
        {
          throw new Exception(string.Format("Cannot create image files at {0}.", destAPCFileFolderName));
          // assume that we can always get a file name.
        }
        isDrawingFileNameChanged = true;
      }

      try
      {
        // In the replace path, the old destination part was already renamed, so DoCopyFile does
        // not skip this copy as an existing file.
        DoCopyFile(sourceAPCFileName, destAPCFileName);
        DoCopyFile(sourceImageFileName, destImageFileName);
        DoCopyFile(sourceDrawingFileName, destDrawingFileName);

        // After a rename, the copied part XML has every occurrence of the old relative name
        // replaced by the new name relative to the destination root. For example,
        // "C:\New\sub\door1.png" becomes "sub\door1.png".
        if (isImageFileNameChanged || isDrawingFileNameChanged)
        {
          // need to change the content of the new apc file.
          string content = null;
          using (StreamReader reader = new StreamReader(destAPCFileName))
          {
            content = reader.ReadToEnd();
          }

          if (content != null)
          {
            if (isImageFileNameChanged)
            {
              string newImageName = destImageFileName.Replace(destAPCFolder, "");
              newImageName = newImageName.TrimStart('\\');
              content = content.Replace(part.Image, newImageName);
            }
            if (isDrawingFileNameChanged)
            {
              string newDrawingName = destDrawingFileName.Replace(destAPCFolder, "");
              newDrawingName = newDrawingName.TrimStart('\\');
              content = content.Replace(part.Recipe, newDrawingName);
            }

            using (StreamWriter writer = new StreamWriter(destAPCFileName))
            {
              writer.Write(content);
            }
          }
        }
      }
      catch (Exception)
      {
        // Catch this exception so that config.ini and the vertical library can still been copied.
      }
      // Returns true even when a copy or the rewrite threw, so the caller logs the part as
      // migrated and does not restore the ".del" file.
      return true;
    }

    /// <summary>
    /// Tries the plain name first and then adds the suffixes 1 to 4999. It returns null when all of
    /// those names are taken.
    /// </summary>
    protected static string GetSerialFileName(string folderName, string fileName, string extension)
    {
      string fullname = Path.Combine(folderName, fileName + extension);
      if (!File.Exists(fullname))
      {
        return fullname;
      }
      for (int i = 1; i < 5000; i++)
      {
        fullname = Path.Combine(folderName, fileName + i.ToString() + extension);
        if (!File.Exists(fullname))
        {
          return fullname;
        }
      }
      return null;
    }

    /// <summary>
    /// Never overwrites: an existing target is logged and skipped. Missing target folders are
    /// created before the copy.
    /// </summary>
    protected void DoCopyFile(string sourceFileName, string destFileName)
    {
      if (File.Exists(destFileName))
      {
        TheLogger.LogCannotOverwriteExistingFile(destFileName);
        return;
      }

      string folderName = Path.GetDirectoryName(destFileName);
      if (!Directory.Exists(folderName))
      {
        Directory.CreateDirectory(folderName);
      }
      File.Copy(sourceFileName, destFileName);
    }

    #region For TEST

    /// <summary>
    /// Builds a one-group config with a sample file action and registry action, and saves it to a
    /// fixed XML path.
    /// </summary>
    public static void TestGenerateCMConfig()
    {
      string aFileName = "c:\\apc_config.xml";

      var aFileAction = new VertContentCatalogMigratorConfig.FilesAction();
      aFileAction.SourceAPC = @"C:\Users\sampleuser\APCProfile\APCProfile\tests\Legacy\";
      aFileAction.DestinationAPC = @"C:\Users\sampleuser\APCProfile\APCProfile\tests\New\";

      var aRegAction = new VertContentCatalogMigratorConfig.RegAction();
      aRegAction.Fullname = @"HKCU\test\domain\path0";
      aRegAction.Value = @"c:\test.apc";

      var aGroup = new VertContentCatalogMigratorConfig.ActionGroup();
      aGroup.Actions.Add(aFileAction);
      aGroup.Actions.Add(aRegAction);

      var aConfig = new VertContentCatalogMigratorConfig();
      aConfig.ActionGroups.Add(aGroup);

      aConfig.SaveToXML(aFileName);
    }

    /// <summary>
    /// Reads the config saved by TestGenerateCMConfig back from disk and runs a full migration with
    /// it.
    /// </summary>
    public static void TestRunCMConfig()
    {
      string aFileName = "c:\\apc_config.xml";

      var migrateConfig = new VertContentCatalogMigratorConfig();
      migrateConfig.ReadFromXML(aFileName);
      RunMigrate(migrateConfig);
    }

    #endregion // For TEST

    #region Part
    /// <summary>
    /// Holds the fields read from one part XML file; which fields are filled depends on the
    /// properties passed to LoadFromXML.
    /// </summary>
    public class Part
    {
      /// <summary>
      ///                 <Contents context="Catalog_PartGroups">
      ///                    <ContentsEntry label="Development Content">
      ///                        <Entry id="5104e900-096c-4483-8682-d265b37fa3d7"/>
      ///                    </ContentsEntry>
      ///                </Contents>
      ///                <Items context="Catalog_PartRelationship">
                     /// <Item id="3f6a4549-9698-4968-9ec3-2db37b645ed1">
      /// </summary>
      public Part()
      {
      }

      public string Filename { get; set; }
      public Guid GUID { get; set; }
      public bool FileMigrateFlag { get; set; }
      public float Version { get; set; }
      public string Recipe { get; set; }  // The short path of the drawing file
      public string Image { get; set; }  // The short path of the image file

      /// <summary>
      /// With no properties given, all of them are read. Any exception, including a file that can't
      /// be read or parsed, returns false, and fields set before the failure stay set.
      /// </summary>
      public bool LoadFromXML(string filename, params Property[] properties)
      {
        Property[] theProperties =
          (properties.Length == 0)
            ? new Property[] { Property.FileName, Property.GUID, Property.FileMigrateFlag, Property.Version, Property.Recipe, Property.Image }
            : properties;

        try
        {
          XPathDocument doc = new XPathDocument(filename);
          XPathNavigator nav = doc.CreateNavigator();
          foreach (var property in theProperties)
          {
            switch (property)
            {
              case Property.Version:
                break;
              case Property.FileName:
                this.Filename = filename;
                break;
              case Property.GUID:
                // The expression for each property is compiled on first use and stored by its enum
                // value. The XPath string() function returns an empty string when the node is
                // missing.
                if(Part.exprsCache[(int)property] == null)
                {
                  Part.exprsCache[(int)property] = XPathExpression.Compile("string(/pXMLTable/ColumnConst[@context='Catalog_PartID'])");
                  // We have to check this because Evaluate that returns a node-set must use a copied XPathExpression object, not an original XPathExpression object.
                }
                string str = nav.Evaluate(exprsCache[(int)property]).ToString();
                Guid aGUID = Guid.Empty;
                // The "D" format needs 32 hex digits grouped by hyphens. Any other text leaves the
                // GUID as Guid.Empty.
                Guid.TryParseExact(str, "D", out aGUID);
                this.GUID = aGUID;
                break;
              case Property.FileMigrateFlag:
                if (Part.exprsCache[(int)property] == null)
                {
                  Part.exprsCache[(int)property] = XPathExpression.Compile("string(/pXMLTable/@fileMigrate)");
                }
                string flagStr = nav.Evaluate(exprsCache[(int)property]).ToString();
                bool flag = false;
                // bool.TryParse accepts "true" or "false" in any case; an empty or other value
                // gives false.
                bool.TryParse(flagStr, out flag);
                this.FileMigrateFlag = flag;
                break;
              case Property.Recipe:
                if (Part.exprsCache[(int)property] == null)
                {
                  Part.exprsCache[(int)property] = XPathExpression.Compile("string(/pXMLTable/ColumnConstView/Recipe)");
                }
                string recipeStr = nav.Evaluate(exprsCache[(int)property]).ToString();
                this.Recipe = recipeStr;
                break;
              case Property.Image:
                if (Part.exprsCache[(int)property] == null)
                {
                  // Takes the first URL below Images and matches its attribute by qualified name,
                  // so the prefix must be exactly "xlink".
                  Part.exprsCache[(int)property] = XPathExpression.Compile("string(/pXMLTable/ColumnConstView/Images//URL/@*[name()='xlink:href'])");
                }
                string imageStr = nav.Evaluate(exprsCache[(int)property]).ToString();
                this.Image = imageStr;
                break;
              default:
                throw new Exception("Not supported property!");
            }
          }
          return true;
        }
        catch
        {
          return false;
        }
      }

      /// <summary>
      /// Sized by the number of names in Property, so that each enum value indexes its own slot.
      /// </summary>
      static XPathExpression[] exprsCache = new XPathExpression[Enum.GetNames(typeof(Property)).Length];

      /// <summary>
      /// The properties which describe how to migrate the .apc file
      /// </summary>
      public enum Property
      {
        FileName = 0,
        GUID = 1,
        FileMigrateFlag = 2,
        /// <summary>
        /// Defined the version of the .apc file itself
        /// </summary>
        Version = 3,
        /// <summary>
        /// The short path for the drawing file, which is normalized after the .apc file is copied to new path.
        /// </summary>
        Recipe = 4,
        /// <summary>
        /// The short path for the image file
        /// </summary>
        Image = 5
      }

      #endregion // Part
    }

    #region logger

    /// <summary>
    /// FileLog class is used to output the process message to a file named "cm_logger.txt".
    /// </summary>
    public class FileLog
    {
      /// <summary>
      /// Stays null when logging is off; every Log method checks it before writing.
      /// </summary>
      StreamWriter writer = null;

      public static bool checkRegLogFlag()
      {
        bool flag = false;
        // A missing value falls back to "false", so logging is on only when the value parses as
        // true.
        string flagStr = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\Autodesk\AutoCAD",
          "MEPCMFlag",
          "false");
        return bool.TryParse(flagStr, out flag) && flag;
      }

      public static void LogConfig(VertContentCatalogMigratorConfig config)
      {
        if (checkRegLogFlag())
        {
          config.SaveToXML(@"c:\cm_config.xml");
        }
      }

      public FileLog()
      {
        if (checkRegLogFlag())
        {
          // The default log file is appended to, and each run starts with a separator line; the
          // filename constructor overwrites its file instead.
          writer = new StreamWriter(@"c:\cm_logger.txt", true, Encoding.UTF8);
          writer.WriteLine("-----");
        }
      }

      public FileLog(string filename)
      {
        if (checkRegLogFlag())
        {
          writer = new StreamWriter(filename, false, Encoding.UTF8);
        }
      }

      /// <summary>
      /// The finalizer closes the writer when Close was never called.
      /// </summary>
      ~FileLog()
      {
        if (writer != null)
        {
          writer.Close();
        }
        writer = null;
      }

      /// <summary>
      /// close all opened files
      /// </summary>
      public void Close()
      {
        if (writer != null)
        {
          writer.Close();
        }
      }

      /// <summary>
      /// Outputs all pending text to the file.
      /// </summary>
      public void Flush()
      {
        if (writer != null)
        {
          writer.Flush();
        }
      }

      public void LogIncorrectPartFile(string filename)
      {
        if (writer != null)
        {
          writer.WriteLine(@"[W100] Incorrect part xml file: {0}",
            filename);
        }
      }

      public void LogDuplicatedPartFile(string filename1, string filename2)
      {
        if (writer != null)
        {
          writer.WriteLine(@"[W101] Duplicated guid found between {0} and {1}. ",
            filename1,
            filename2);
        }
      }

      public void LogCannotOverwriteExistingFile(string filename)
      {
        if (writer != null)
        {
          writer.WriteLine(@"[W102] Cannot overwrite existing file: {0}.",
            filename.WrapBy("\""));
        }
      }

      public void LogMigratePartFile(string filename1)
      {
        if (writer != null)
        {
          writer.WriteLine(@"[I100] {0} is migrated.",
            filename1);
        }
      }

      public void LogCannotMigrateToMigratablePartFile(string filename1, string filename2)
      {
        if (writer != null)
        {
          writer.WriteLine(@"[I101] Cannot migrate {0} to {1} which is also marked as 'fileMigrate'.",
            filename1,
            filename2);
        }
      }

      public void LogRegistryValueExists(string path)
      {
        if (writer != null)
        {
        writer.WriteLine(@"[E100] {0} Exists.",
            path);
        }
      }

      public void LogIncorrectRegistryEntry(string path)
      {
        if (writer != null)
        {
        writer.WriteLine(@"[E101] Incorrect registry entry: {0}.",
            path);
        }
      }

      public void LogPreviewImageNotFound(string filename)
      {
        if (writer != null)
        {
          writer.WriteLine(@"[E102] Preview Image {0} not found!",
            filename.WrapBy("\""));
        }
      }

      public void LogDrawingFileNotFound(string filename)
      {
        if (writer != null)
        {
          writer.WriteLine(@"[E103] Drawing {0} not found!",
            filename.WrapBy("\""));
        }
      }
    }

    #endregion // logger
  }
}
