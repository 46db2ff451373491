/*
 * Rewrites semicolon-separated folder lists carried over from an older product installation so
 * that they point at the newer installation's folders, and restores backed-up catalog registry
 * keys during a profile migration. PathHandler reads three root folders (install location,
 * roamable root, local root) from each product desktop registry key. setSourcePaths(string)
 * gathers these roots for every matching source desktop, setTargetPaths gathers them for the
 * target, and setGlobals supplies the name and root substitutions, so all of these calls must come
 * before the update methods. The update methods split a list, rewrite each entry, optionally
 * filter it by existence, drop duplicates that differ only in case or trailing backslash, and
 * rejoin the entries with semicolons. VertContentCatalogMigrator restores the backed-up catalog
 * keys before handing off to another migrator, and VertRegistryKeyBackupHandler is the base class
 * for the backup handlers.
 */
using System;
using System.IO;                // File & Directory class, path handle, 2008/12/29
using Microsoft.Win32;          // Registry query, 2008/12/29
using System.Diagnostics;       // Process execute, 2008/12/29
using System.Collections;       // Array manipulation, 2008/12/29
using System.Collections.Generic; 
using System.Xml;               // XmlDocument handle, 2008/12/29

using Autodesk.AutoCAD.CustomMigrator;
using Autodesk.AutoCAD.ADMigrator;
using Autodesk.AutoCAD.Diagnostics;

using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows.ToolPalette;
using System.Windows.Forms;

using VerticalRegBackup;

namespace VerticalAdMigrator
{
    /// <summary>
    /// Migrate and update/set paths based on data directories for 
    ///	Target custom product package
    /// </summary>
    public class PathHandler
    {
        /// <summary>
        /// Roots read per desktop key: index 0 is the install location, 1 the roamable root and 2
        /// the local root. rSourcePaths holds these roots in groups of this size, so source index n
        /// maps to target index n % nFolders.
        /// </summary>
        const int nFolders = 3;

        /// <summary>
        /// Shared by every instance and by the static log method. A message at level L is written
        /// only when this value is at least L, so with the default 0 only level-0 messages reach
        /// the file.
        /// </summary>
        static int nGlobalDebugLevel = 0;

        /// <summary>
        /// Filled by setSourcePaths(string) with nFolders entries per source desktop, in the order
        /// getDesktopPaths returns them, for example [install1, roam1, local1, install2, roam2,
        /// local2].
        /// </summary>
        string[] rSourcePaths;
        /// <summary>
        /// Holds the three target roots from setTargetPaths. updateFolder and the
        /// getTarget...RootFolder accessors index into this array.
        /// </summary>
        string[] rTargetPaths;
        /// <summary>
        /// Entries of the PATH environment variable, split in the constructor and used as the head
        /// of the search list.
        /// </summary>
        string[] rStandardSupportPaths;

        /// <summary>
        /// Get AppInDex xml path
        /// </summary>
        /// <param name="sFile"></param>
        /// <returns></returns>
        public string getAppIndexXml(string sFile)
        {
            // Builds CommonApplicationData\AutoDesk\sFile and also stores the result in
            // sAppIndexXml. For example, sFile "a.xml" gives "<common app data>\AutoDesk\a.xml".
            log(0, "PathHandler_getAppIndexXml()...{0}", "Start");

            string sSubFolder = "AutoDesk";
            sAppIndexXml = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            log(2, "PathHandler_getAppIndexXml(): sAppIndexXml = {0}", sAppIndexXml);
            sAppIndexXml = Path.Combine(sAppIndexXml, sSubFolder);
            log(2, "PathHandler_getAppIndexXml(): sAppIndexXml = {0}", sAppIndexXml);
            sAppIndexXml = Path.Combine(sAppIndexXml, sFile);
            log(2, "PathHandler_getAppIndexXml(): sAppIndexXml = {0}", sAppIndexXml);

            log(0, "PathHandler_getAppIndexXml()...{0}", "End");

            return sAppIndexXml;
        }

        /// <summary>
        /// Folders that pathExists searches for relative names. This starts as the PATH entries and
        /// is replaced by setSourcePaths(string[]).
        /// </summary>
        string[] rSupportPaths = new string[0];
        /// <summary>
        /// Filled by setGlobals. While either string of a source/target pair is empty, the matching
        /// updatePathProd... method returns its input unchanged.
        /// </summary>
        string sSrcProdNameShort = "";
        string sTgtProdNameShort = "";
        string sSrcInstallLoc = "";
        string sTgtInstallLoc = "";
        string sSrcAllUsersLoc = "";
        string sTgtAllUsersLoc = "";
        string sAppIndexXml = "";

        public PathHandler() 
        {
            // An empty PATH leaves rSupportPaths as the empty array it was initialised to.
            string sStdSupportPath = System.Environment.GetEnvironmentVariable("PATH");
            if (sStdSupportPath.Length > 0)
            {
                rStandardSupportPaths = sStdSupportPath.Split(';');
                rSupportPaths = rStandardSupportPaths;
            }
        }

        public void setSourcePaths(string[] rPath)
        {
            // The new search list puts the PATH entries first and the given folders after them, so
            // pathExists tries PATH folders first. For example, 4 PATH entries plus 2 given
            // folders give a 6-entry list.
            String[] rAllPaths = new String[rPath.Length + rStandardSupportPaths.Length];

            int n = 0;
            foreach (string sStdSupportPath in rStandardSupportPaths)
            {
                rAllPaths[n++] = sStdSupportPath;
            }

            foreach (String sPath in rPath)
            {
                rAllPaths[n++] = sPath;
            }

            rSupportPaths = rAllPaths;
        }

        public void setTargetPaths(string sCookie)
        {
            rTargetPaths = getDesktopPaths(sCookie);
        }

        public void setSourcePaths(string sUpgradeKeys)
        {
            // Each desktop adds exactly nFolders entries, so the size is desktops × 3. With two
            // matching desktops, indexes 0..5 are filled, and indexes 2 and 5 (local roots) both
            // map to target index 2.
            String[] rDesktop = getDesktops(sUpgradeKeys);

            rSourcePaths = new String[(rDesktop.Length) * nFolders];

            int n = 0;
            foreach (String sDesktop in rDesktop)
            {
                log(2, "setSourcePaths(): sCookie = {0}", sDesktop);

                foreach (String sPath in getDesktopPaths(sDesktop))
                {
                    log(2, "setSourcePaths(): sPath = {0}", sPath);

                    rSourcePaths[n++] = sPath;
                }
            }
        }

        /// <summary>
        /// The match is exact and case-sensitive against one of the semicolon-separated entries. An
        /// empty path or an empty allowed list always gives false.
        /// </summary>
        private bool pathIsOk(string sPath, string sOkPaths)
        {
            string[] rOkPaths = sOkPaths.Split(';');

            if (sPath.Length > 0 && sOkPaths.Length > 0)
            {
                foreach (string sOkPath in rOkPaths)
                {
                    if (sPath == sOkPath)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public string getMatchingPaths(string sPathListOne, string sPathListTwo)
        {
            // Keeps each entry of the first list, in its order and spelling, when some entry of
            // the second list equals it ignoring case and trailing backslashes. For example,
            // "C:\A\;D:\B" against "c:\a" gives "C:\A\". Repeats within the first list are kept.
            ArrayList arrPath = new ArrayList();

            string[] rPathOne = sPathListOne.Split(';');
            string[] rPathTwo = sPathListTwo.Split(';');

            foreach (string sOne in rPathOne)
            {
                foreach (string sTwo in rPathTwo)
                {
                    if (String.Compare(sOne.TrimEnd('\\'), sTwo.ToString().TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        arrPath.Add(sOne);
                        // One match is enough to keep sOne, so the scan of the second list stops
                        // here.
                        break;
                    }
                }
            }

            string sPath = "";
            foreach (Object obj in arrPath)
            {
                sPath = sPath + obj.ToString() + ";";
            }

            // Joining puts a ";" after every item, so empty items leave doubled separators.
            // Replace collapses each non-overlapping ";;" pair, and TrimEnd drops the trailing
            // separator.
            sPath = sPath.Replace(";;", ";").TrimEnd(';');

            return sPath;
        }

        //Update the paths in "sMigrated" to the paths that currently exist on the machine; retain the currently existing paths.
        public string updatePathList(string sMigrated, string sCurrent, string sOkPaths, bool bSkipExistCheck)
        {
            log(3, "updatePathList(): [sMigrated = {0}",
                sMigrated + "]" + " [sCurrent = " + sCurrent + "]" + 
                " [sOkPaths = " + sOkPaths + "]" + 
                " [bSkipExistCheck = " + bSkipExistCheck.ToString() + "]");

            // Each migrated entry is rewritten by updateFolder. It is kept if the existence check
            // is skipped, if pathExists finds it, or if it appears exactly in sOkPaths.
            ArrayList arrPath = new ArrayList();

            string[] rMigPaths = sMigrated.Split(';');

            foreach (string sMigrPath in rMigPaths)
            {
                string sPath = updateFolder(sMigrPath);
                if ((bSkipExistCheck || pathExists(sPath)) ||
                    pathIsOk(sPath, sOkPaths))
                {
                    arrPath.Add(sPath);
                }
            }

            // Current entries are appended after the kept migrated ones. trimDup keeps the first
            // occurrence, so when both lists name the same folder the migrated spelling survives,
            // and empty entries are dropped.
            arrPath.AddRange(sCurrent.Split(';'));
            trimDup(ref arrPath);

            string sPath1 = "";

            foreach (Object objPath in arrPath)
            {
                sPath1 = sPath1 + objPath.ToString() + ";";
            }

            sPath1 = sPath1.Replace(";;", ";").TrimEnd(';');

            return sPath1;
        }

        public string updatePath(string sMigrated, string sCurrent, string sOkPaths, bool bSkipExistCheck)
        {
            log(3, "updatePath(): [sMigrated = {0}",
                sMigrated + "]" + " [sCurrent = " + sCurrent + "]" +
                " [sOkPaths = " + sOkPaths + "]" +
                " [bSkipExistCheck = " + bSkipExistCheck.ToString() + "]");

            // Order of preference: the rewritten value if accepted, then the original migrated
            // value if it still exists, then the current value. Trailing semicolons are removed
            // from whichever is returned.
            string sPath = updateFolder(sMigrated);

            if ((bSkipExistCheck || pathExists(sPath)) ||
                pathIsOk(sPath, sOkPaths))
            {
                return sPath.TrimEnd(';');
            }
            if (pathExists(sMigrated))
            {
                return sMigrated.TrimEnd(';');
            }

            return sCurrent.TrimEnd(';');


        }

        private bool pathExists(string sPath)
        {
            if (sPath.Length > 0)
            {
                // An absolute path, or a path relative to the current directory, is checked
                // directly first.
                if (File.Exists(sPath) || Directory.Exists(sPath))
                {
                    return true;
                }
                else if (!Path.IsPathRooted(sPath))
                {
                    // A relative name that was not found is tried under each existing support
                    // folder by switching the process-wide current directory. The saved directory
                    // is restored before returning on both the success and the failure path.
                    string sCurrentDir = Directory.GetCurrentDirectory();
                    foreach (string sSupportPath in rSupportPaths)
                    {
                        if (sSupportPath.Length > 0 && Directory.Exists(sSupportPath))
                        {
                            Directory.SetCurrentDirectory(sSupportPath);
                            if (File.Exists(sPath) || Directory.Exists(sPath))
                            {
                                Directory.SetCurrentDirectory(sCurrentDir);
                                return true;
                            }
                        }
                    }
                    Directory.SetCurrentDirectory(sCurrentDir);
                }
            }

            return false;
        }

        private void trimDup(ref ArrayList rList)
        {
            // Builds a new list that holds only non-empty strings, dropping any entry equal to an
            // earlier kept one ignoring case and trailing backslashes. For example, ["C:\A\",
            // "c:\a", "", "D:"] becomes ["C:\A\", "D:"].
            ArrayList arrList = new ArrayList();

            bool bDup = false;

            foreach (Object obj in rList)
            {
                if (obj != null && obj.GetType().ToString() == "System.String" && obj.ToString().Length > 0)
                {
                    bDup = false;

                    foreach (string s in arrList)
                    {
                        if (String.Compare(s.TrimEnd('\\'), obj.ToString().TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            bDup = true;
                        }
                    }

                    if (!bDup)
                    {
                        arrList.Add(obj);
                    }
                }
            }

            rList.Clear();
            // rList is passed by ref, so this assignment replaces the caller's variable with the
            // filtered list. The Clear above empties the old list object.
            rList = arrList;
        }

        public void setGlobals(string sSrcProdName, string sTgtProdName,
                            string sSrcInstall, string sTgtInstall,
                            string sSrcAllUsers, string sTgtAllUsers, int nDebugLevel)
        {
            // These values feed updatePathProd... and updateFolder, so this method must run before
            // those methods are used.
            sSrcProdNameShort = sSrcProdName;
            sTgtProdNameShort = sTgtProdName;
            sSrcInstallLoc = sSrcInstall;
            sTgtInstallLoc = sTgtInstall;
            sSrcAllUsersLoc = sSrcAllUsers;
            sTgtAllUsersLoc = sTgtAllUsers;

            // Static, so the debug level changes for every PathHandler.
            nGlobalDebugLevel = nDebugLevel;
            log(3, "PathHandler_setGlobals(): sSrcProdNameShort = {0}", sSrcProdNameShort);
            log(3, "PathHandler_setGlobals(): sTgtProdNameShort = {0}", sTgtProdNameShort);
            log(3, "PathHandler_setGlobals(): sSrcInstallLoc = {0}", sSrcInstallLoc);
            log(3, "PathHandler_setGlobals(): sTgtInstallLoc = {0}", sTgtInstallLoc);
            log(3, "PathHandler_setGlobals(): sSrcAllUsersLoc = {0}", sSrcAllUsersLoc);
            log(3, "PathHandler_setGlobals(): sTgtAllUsersLoc = {0}", sTgtAllUsersLoc);
            log(3, "PathHandler_setGlobals(): nGlobalDebugLevel = {0}", nGlobalDebugLevel);
        }

        public string updatePathProdName(string sPath)
        {
            if (sPath.Length > 0
                && sSrcProdNameShort.Length > 0
                && sTgtProdNameShort.Length > 0)
            {
                string sMaybePath = sPath;

                // The check and the replacement both ignore case. Regex.Escape makes the name
                // literal, and the evaluator inserts the target name as-is, so "$" in it is not
                // read as a substitution.
                if (sPath.ToLower().Contains(sSrcProdNameShort.ToLower()))
                {
                    sMaybePath = System.Text.RegularExpressions.Regex.Replace(sPath, System.Text.RegularExpressions.Regex.Escape(sSrcProdNameShort), m => sTgtProdNameShort, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                    // The rename is kept only if the new folder is found. For example, with source
                    // "P1" and target "P2", "C:\P1\Support" becomes "C:\P2\Support" only when that
                    // folder exists, otherwise the input is returned.
                    if (pathExists(sMaybePath))
                        return sMaybePath;
                    else
                        return sPath;
                }
                else	// No such name string
                {
                    return sPath;
                }
            }
            else	// empty string
            {
                return sPath;
            }
        }

        public string updatePathProdAllUsersRoot(string sPath)
        {
            if (sPath.Length > 0
                && sSrcAllUsersLoc.Length > 0
                && sTgtAllUsersLoc.Length > 0)
            { 
                string sMaybePath = sPath;

	            if (sPath.ToLower().Contains( sSrcAllUsersLoc.ToLower() ) )
                {
                    // Unlike updatePathProdName, the all-users root is swapped with no existence
                    // check, and every case-insensitive occurrence is replaced.
                    sMaybePath = System.Text.RegularExpressions.Regex.Replace(sPath, System.Text.RegularExpressions.Regex.Escape(sSrcAllUsersLoc), m => sTgtAllUsersLoc, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    
                    return sMaybePath;
                }
                else	// No such name string
                {
                    return sPath;
                }
            }
            else	// empty string
            {
                return sPath;
            }
        }

        public string updatePathProdInstallRoot(string sPath)
        {
            if (sPath.Length > 0
                && sSrcInstallLoc.Length > 0
                && sTgtInstallLoc.Length > 0)
            {
                string sMaybePath = sPath;

                if (sPath.ToLower().Contains(sSrcInstallLoc.ToLower()))
                {
                    // The install root is swapped with no existence check, and every
                    // case-insensitive occurrence is replaced.
                    sMaybePath = System.Text.RegularExpressions.Regex.Replace(sPath, System.Text.RegularExpressions.Regex.Escape(sSrcInstallLoc), m => sTgtInstallLoc, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                    return sMaybePath;
                }
                else	// No such name string
                {
                    return sPath;
                }
            }
            else	// empty string
            {
                return sPath;
            }
        }

        /// <summary>
        /// Replace all occurance of source product version /release with target, for every directory in sPathList
        /// </summary>
        /// <param name="sPathList"></param>
        /// <returns></returns>
        public String updatePathListProdName(String sPathList)
        {
            // Each entry is rewritten on its own. Entries that end up naming the same folder after
            // the rename then collapse into one through trimDup.
            ArrayList outPath = new ArrayList();

            string[] rPath = sPathList.Split(';');

            foreach (string sPath in rPath)
            {
                log(3, "PathHandler_updatePathListProdName(): path (Before) = {0}", sPath);

                String sOutLocalPath = updatePathProdName(sPath);
                log(3, "PathHandler_updatePathListProdName(): path (After)  = {0}", sOutLocalPath);

                outPath.Add(sOutLocalPath);
            }


            trimDup(ref outPath);

            string sPath2 = "";
            foreach (object obj in outPath)
            {
                sPath2 = sPath2 + obj.ToString() + ";";
            }

            sPath2 = sPath2.Replace(";;", ";").TrimEnd(';');

            return sPath2;


        }

        public String updatePathListProdInstallRoot(String sPathList)
        {
            // Same flow as updatePathListProdName, using the install-root substitution.
            ArrayList outPath = new ArrayList();

            string[] rPath = sPathList.Split(';');

            foreach (string sPath in rPath)
            {
                log(3, "PathHandler_updatePathListProdInstallRoot(): path (Before) = {0}", sPath);

                String sOutLocalPath = updatePathProdInstallRoot(sPath);

                log(3, "PathHandler_updatePathListProdInstallRoot(): path (After) = {0}", sOutLocalPath);

                outPath.Add(sOutLocalPath);
            }

            trimDup(ref outPath);

            String result = "";
            foreach (object obj in outPath)
            {
                result = result + obj.ToString() + ";";
            }

            result = result.Replace(";;", ";").TrimEnd(';');

            return result;

        }


        public string updatePathListProdAllUsersRoot(string sPathList)
        {
            // Same flow as updatePathListProdName, using the all-users-root substitution.
            ArrayList resultArr = new ArrayList();

            string[] paths = sPathList.Split(';');

            foreach (string path in paths)
            {
                log(3, "PathHandler_updatePathListProdAllUsersRoot(): path (Before) = {0}", path);

                string sOutLocalPath = updatePathProdAllUsersRoot(path);

                log(3, "PathHandler_updatePathListProdAllUsersRoot(): path (After) = {0}", sOutLocalPath);

                resultArr.Add(sOutLocalPath);
            }

            trimDup(ref resultArr);

            string resultStr = "";
            foreach (object obj in resultArr)
            {
                resultStr = resultStr + obj.ToString() + ";";
            }

            resultStr = resultStr.Replace(";;", ";").TrimEnd(';');

            return resultStr;
        }

        public string getCombinedPaths(string sPathListOne, string sPathListTwo)
        {
            // Union of both lists: the first list's entries come first, and trimDup removes
            // empties and duplicates that differ only in case or trailing backslash. For example,
            // "C:\A;D:" and "c:\a\;E:" give "C:\A;D:;E:".
            ArrayList arrPath = new ArrayList();

            string[] rPathOne = sPathListOne.Split(';');
            string[] rPathTwo = sPathListTwo.Split(';');

            foreach (string sOne in rPathOne)
            {
                arrPath.Add(sOne);
            }

            foreach (string sTwo in rPathTwo)
            {
                arrPath.Add(sTwo);
            }

            trimDup(ref arrPath);

            string sPath = "";
            foreach (Object obj in arrPath)
            {
                sPath = sPath + obj.ToString() + ";";
            }
            sPath = sPath.Replace(";;", ";").TrimEnd(';');

            return sPath;

        }


        //Check only std paths.
        public bool isWithinStandardSourcePath(string sFolder)
        {
            bool found = false;

            string sMaybeHeadPath;

            // The candidate roots are every source root plus the source all-users root, each with
            // trailing directory separators removed. The extra slot holds the all-users root.
            String[] rSource = new String[rSourcePaths.Length + 1];

            int n = 0;
            foreach (String sPath in rSourcePaths)
            {
                rSource[n++] = sPath.TrimEnd(System.IO.Path.DirectorySeparatorChar);
            }

            rSource[n] = sSrcAllUsersLoc.TrimEnd(System.IO.Path.DirectorySeparatorChar);

            foreach (string sSrc in rSource)
            {
                if (sSrc.Length > 0 && sFolder.Length >= sSrc.Length)
                {
                    sMaybeHeadPath = sFolder.Substring(0, sSrc.Length);

                    // Case-insensitive prefix test. For example, root "C:\Old" matches
                    // "c:\old\Support". Empty roots and roots longer than the folder are skipped.
                    if (String.Compare(sFolder, 0, sSrc, 0, sSrc.Length, StringComparison.OrdinalIgnoreCase)==0)
                    {
                        found = true;
                        break;
                    }
                }
            }


            return found;
        }

        //Strip old std paths of root pattern as XX:\Program Files\Autodesk\Products\Product_X_20XX\Support into the same pattern with diff ver as YY.
        public string stripOldStdPaths(string sPathList)
        {
            // Keeps only entries not under any source root, with the order unchanged. Empty
            // entries pass the test but are collapsed by the join below.
            ArrayList arrPath = new ArrayList();

            string[] rPath = sPathList.Split(';');

            foreach (string s in rPath)
            {
                if (!isWithinStandardSourcePath(s))
                {
                    arrPath.Add(s);
                }
            }

            String sPath = "";
            foreach (Object obj in arrPath)
            {
                sPath = sPath + obj.ToString() + ";";
            }

            sPath = sPath.Replace(";;", ";").TrimEnd(';');

            return sPath;
        }

        private string updateFolder(string sFolder)
        {

            if (sFolder.Length <= 0)
            {
                return sFolder;
            }

            // The all-users root is substituted first, so the prefix tests below see the
            // already-renamed folder.
            sFolder = updatePathProdAllUsersRoot(sFolder);

            // n is the index within rSourcePaths, and n % nFolders picks the target root of the
            // same role. For example, rSourcePaths[4] is the roamable root of the second desktop
            // and maps to rTargetPaths[1].
            int n = -1;
            foreach (string sSource in rSourcePaths)
            {
                n++;

                if (sSource.Length > 0 && sFolder.Length >= sSource.Length)
                {
                    string sMaybeHeadPath = sFolder.Substring(0, sSource.Length);

                    if (String.Compare(sFolder, 0, sSource, 0, sSource.Length, StringComparison.OrdinalIgnoreCase)==0)
                    {
                        // String.Replace is ordinal and replaces every occurrence of the matched
                        // head text. Later source roots are tested against the result of earlier
                        // replacements.
                        sFolder = sFolder.Replace(sMaybeHeadPath, rTargetPaths[n % nFolders]);
                    }
                }


            }

            return sFolder;
        }

        private string[] getDesktopPaths(string sCookie)
        {
            string[] rPath = new String[nFolders];
            for (int i = 0; i < nFolders; i++)
            {
                rPath[i] = "";    // a missing desktop key leaves its paths empty
            }

            log(2, "getDesktopPaths(): sCookie = {0}", sCookie);

            RegistryKey sReg0 = Registry.LocalMachine.OpenSubKey(sCookie);
            if ((sReg0 != null))
            {
                try
                {
                    // GetValue returns null for a missing value, so ToString throws. The catch
                    // turns that into an empty path, which triggers the "AcadLocation" fallback.
                    rPath[0] = sReg0.GetValue("Location").ToString();
                }
                catch
                {
                    rPath[0] = "";
                }

                if (rPath[0].Length == 0)
                {
                    try
                    {
                        rPath[0] = sReg0.GetValue("AcadLocation").ToString();
                    }
                    catch
                    {
                        rPath[0] = "";
                    }
                }

                sReg0.Close();
                log(2, "getDesktopPaths(): rPath[0] = {0}", rPath[0]);
            }

            // The roamable and local roots come from the same subkey path under HKEY_CURRENT_USER,
            // and a missing value leaves its slot empty.
            RegistryKey sReg1 = Registry.CurrentUser.OpenSubKey(sCookie);
            if ((sReg1 != null))
            {
                try
                {
                    rPath[1] = sReg1.GetValue("RoamableRootFolder").ToString();
                }
                catch
                {
                    rPath[1] = "";
                }

                log(2, "getDesktopPaths(): rPath[1] = {0}", rPath[1]);

                try
                {
                    rPath[2] = sReg1.GetValue("LocalRootFolder").ToString();
                }
                catch
                {
                    rPath[2] = "";
                }

                log(2, "getDesktopPaths(): rPath[2] = {0}", rPath[2]);

                sReg1.Close();
            }

            return rPath;
        }

        private string[] getDesktops(string sUpgradeKeys)
        {
            ArrayList arrDesktop = new ArrayList();

            string[] rProduct = sUpgradeKeys.Split(';');

            foreach (string sProduct in rProduct)
            {
                log(2, "getDesktops(): sProduct = {0}", sProduct);

                // Each entry is split at its last backslash into a parent key path and a
                // subkey-name prefix. Entries without a backslash are skipped.
                int nSeparator = sProduct.LastIndexOf("\\", StringComparison.Ordinal);
                if (nSeparator >= 0)
                {
                    string sVersion = sProduct.Substring(0, nSeparator);

                    string sProdId = sProduct.Substring(nSeparator + 1);

                    log(2, "getDesktops(): sVersion = {0}", sVersion);
                    log(2, "getDesktops(): sProdId = {0}", sProdId);

                    RegistryKey sReg2 = Registry.LocalMachine.OpenSubKey(sVersion);
                    if (sReg2 != null)
                    {
                        string[] rSubDesktops = sReg2.GetSubKeyNames();
                        foreach (string s in rSubDesktops)
                        {
                            // Every subkey of HKLM\parent whose name starts with the prefix
                            // (ordinal, case-sensitive) becomes a desktop. For example,
                            // "Software\X\R1\ABC" opens "Software\X\R1" and keeps "ABC-1" and
                            // "ABC-2".
                            if (s.StartsWith(sProdId, StringComparison.Ordinal))
                            {
                                arrDesktop.Add(Path.Combine(sVersion, s));
                            }
                        }

                        sReg2.Close();
                    }
                }
            }

            // Only non-null strings from Path.Combine are added above, so the type check always
            // passes and every slot is filled.
            string[] rDesktop = new String[arrDesktop.Count];

            int n = 0;
            int nNext = 0;
            foreach (Object obj in arrDesktop)
            {
                if (obj != null && obj.GetType().ToString() == "System.String")
                {
                    rDesktop[n++] = obj.ToString();
                    nNext = n - 1;
                    log(2, "getDesktops(): rDesktops[{0}",
                        nNext.ToString() + "] = " + rDesktop[nNext].ToString());
                }
            }

            return rDesktop;
        }

        public string getTargetInstallRootFolder()
        {
            // Requires setTargetPaths to have run. Slot 0 is the target install location.
            string s = rTargetPaths[0];
            return s;
        }

        public string getTargetRoamableRootFolder()
        {
            string s = rTargetPaths[1];
            return s;
        }

        public string getTargetLocalRootFolder()
        {
            string s = rTargetPaths[2];
            return s;
        }

        public string getTargetAllUsersRootFolder()
        {
            string s = sTgtAllUsersLoc;
            return s;
        }

        /// <summary>
        /// Appends one formatted line to AdVMig.log in the TEMP folder, reopening and closing the
        /// file on each call. Callers concatenate extra text into the single {0} argument.
        /// </summary>
        static private void log(int nDebugLevel, string fmt, params Object[] arg)
        {
            if (nGlobalDebugLevel >= nDebugLevel)
            {
                string sTempDir = System.Environment.GetEnvironmentVariable("TEMP");

                StreamWriter file = new StreamWriter(Path.Combine(sTempDir, "AdVMig.log"), true);

                file.WriteLine(fmt, arg);

                file.Close();
            }
        }
    }

    /// <summary>
    /// Migrator for updating source/destination related paths in custom toolpalettes.
    /// </summary>
    class VertContentCatalogMigrator : Autodesk.AutoCAD.ADMigrator.ToolPaletteMigrator
    {
        public VertContentCatalogMigrator(IFileLog logger)
            : base(logger)
        {
        }

        protected override void MigrateDependencies(
                Autodesk.AutoCAD.Windows.ToolPalette.CatalogItem sourceItem,
                Autodesk.AutoCAD.Windows.ToolPalette.CatalogItem targetItem)
        {
            // Only catalog items that are tools modified by the user are acted on; other items
            // pass through untouched.
            Tool sourceTool = sourceItem as Tool;

            if (null != sourceTool && IsSourceItemModifiedByUser(sourceTool, false))
            {
                MessageBox.Show("VertContentCatalogMigrator.MigrateDependencies() is called. TODO: do something!");
            }
        }


        public static bool CreateCatalogRegistryBackup(string strRegRootKey)
        {
            // An unsupported product key returns false without creating any backup.
            if (!VertCatalogRegistryKeyBackupHandler.Instance().SupportContentMigration(strRegRootKey))
                return false;

            // Both singleton handlers record the same product key before backing up, and
            // RestoreCatalogRegistryFromBackup later reads what they saved.
            VertCatalogRegistryKeyBackupHandler.Instance().CurProdRegKeyName = strRegRootKey;
            VertCatalogRegistryKeyBackupHandler.Instance().CreateBackup();

            //Customized Brushes Backup
            VertCustomizedCatalogRegistryKeyBackupHandler.instance.CurProdRegKeyName = strRegRootKey;
            VertCustomizedCatalogRegistryKeyBackupHandler.instance.CreateBackup();

            return true;
        }

        protected static bool RestoreCatalogRegistryFromBackup(string strProfileProdName)
        {
            // The customized-catalog restore always runs because the && puts it first, and the
            // result is true only when both restores succeed.
            bool bRes = VertCatalogRegistryKeyBackupHandler.Instance().Restore(strProfileProdName);

            //Customized Brushes Restore
            bRes = VertCustomizedCatalogRegistryKeyBackupHandler.instance.Restore(strProfileProdName) && bRes;

            return bRes;
        }

        public override bool Migrate(string profileName, ProfileMigrator profileMigrator)
        {
            // If either the source or the target product does not support content migration, the
            // method returns true as if nothing needed doing.
            if (!(VertCatalogRegistryKeyBackupHandler.Instance().SupportContentMigration(SourceProductInfo.m_regRootKey)
                && VertCatalogRegistryKeyBackupHandler.Instance().SupportContentMigration(TargetProductInfo.m_regRootKey)))
                return true;

            bool bRes = RestoreCatalogRegistryFromBackup(profileName);

            // A failed restore or a null profileMigrator skips the catalog migration and still
            // returns true. Otherwise the implementation's result is returned.
            if (bRes &&  profileMigrator != null)
            {
                VertContentCatalogMigratorImp vertContentCatalogMigImp = new VertContentCatalogMigratorImp();
                return vertContentCatalogMigImp.Migrate(profileName, SourceProductInfo.m_regRootKey, TargetProductInfo.m_regRootKey);
            }

            return true;
        }
    }

    /*
    * Abstract class for registry key backup
    */
    abstract class VertRegistryKeyBackupHandler
    {
        /// <summary>
        /// Name of the subkey under the product key that holds one subkey per profile.
        /// </summary>
        protected const string PROFILES = "Profiles";
        protected const string PREFERENCES = "Preferences";
        protected const string PROFILENAME = "AutoCAD MEP";

        /// <summary>
        /// Set through CurProdRegKeyName before CreateBackup is called, as
        /// CreateCatalogRegistryBackup does.
        /// </summary>
        private string m_strProdRegKey = "";

        public abstract bool CreateBackup();
        public abstract bool Restore(string strProfileName);

        protected VertRegistryKeyBackupHandler() {}

        public string CurProdRegKeyName
        {
            get { return m_strProdRegKey; }
            set { m_strProdRegKey = value; }
        }

        //GetProfileProductNames
        protected bool GetProfileProductNames(string strProdRegKey, string strProfileName, List<string> arrProfNames)
        {
            // Opens HKCU\<product key>\Profiles and appends every profile subkey name that starts
            // with strProfileName (ordinal) to arrProfNames, keeping any entries the list already
            // holds. It returns false only when the Profiles key is missing.
            RegistryKey RegKey = Registry.CurrentUser.OpenSubKey(strProdRegKey + "\\" + PROFILES);
            if (RegKey == null)
                return false;

            string[] strSubKeyNames = RegKey.GetSubKeyNames();
            foreach (string strSubKeyName in strSubKeyNames)
            {
                if (strSubKeyName.StartsWith(strProfileName, StringComparison.Ordinal))    //e.g. "AutoCAD MEP 2008 - zh-CN"
                    arrProfNames.Add(strSubKeyName);
            }

            RegKey.Close();
            return true;
        }



    }

}
