/*
 * Data holders for the parsed migration rules, plus the two file rule types that carry out their
 * own work. AmMigrationConfig fills the public fields. AmMigFileCopyRule and AmMigFileDeleteRule
 * turn those fields into search patterns and pass them to AmFileUtils in migrate().
 */
using Microsoft.Win32;

namespace VerticalAdMigrator
{
    /// <summary>
    /// One registry rule. valueName and defaultVal matter only when actionStyle is One.
    /// </summary>
    class AmMigRegRule
    {
        public AmMigRegRule()
        {
        }

        public string regKey = "";
        public AmMigRegAction action;
        public AmMigActionStyle actionStyle;    //Strategy that this action is applied to the regKey
        public string valueName = "";
        public string defaultVal = "";
    }

    abstract class AmMigFileRule
    {
        protected AmMigFileRule()
        {
            
        }

        public abstract void migrate();
    }

    class AmMigFileCopyRule : AmMigFileRule
    {
        public string[] exts;            //exts contains extensions like doc, document etc. ";" is the token in between.
        public string srcDir = "";
        public string destDir = "";
        /// <summary>
        /// These true defaults apply unless the config sets the matching attribute to "0".
        /// </summary>
        public bool overwrite = true;
        public bool backup = true;
        public bool recursive = true;

        public override void migrate()
        {
            if (exts != null)
            {
                foreach (string ext in exts)
                {
                    // One copy pass runs per extension. For example, exts {"dwg","dwt"} copies
                    // with "*.dwg" and then with "*.dwt".
                    AmFileUtils.CopyFilesToDir(srcDir, destDir, "*." + ext, recursive, overwrite, backup);
                }
            }
            else
            {
                AmFileUtils.CopyFilesToDir(srcDir, destDir, "*", recursive, overwrite, backup);
            }
        }
    }

    class AmMigFileDeleteRule : AmMigFileRule
    {
        public string[] exts;            //exts contains extensions like doc, document etc. ";" is the token in between.
        public string specific;         //specific contains the explicit file name.
        public string dir = "";
        /// <summary>
        /// These false defaults apply unless the config sets the matching attribute to "1".
        /// </summary>
        public bool deleteDir = false;
        public bool backup = false;
        public bool recursive = false;

        public override void migrate()
        {
            // Precedence is whole folder, then the specific name, then extensions, then every
            // file. Only one branch runs.
            if (deleteDir)
            {
                AmFileUtils.DeleteDir(dir, backup);
            }
            else if (specific != null)
            {
                // The specific name is passed as the search pattern, so it matches that file name
                // in dir and, with recursive, in its subfolders.
                AmFileUtils.DeleteFiles(dir, specific, recursive, backup);
            }
            else if (exts != null)
            {
                foreach (string ext in exts)
                {
                    AmFileUtils.DeleteFiles(dir, "*." + ext, recursive, backup);
                }
            }
            else
            {
                AmFileUtils.DeleteFiles(dir, "*", recursive, backup);
            }
        }
    }
}
