/*
 * Recursive file-system helpers that the migration rules use to copy and delete folders and files.
 * CopyDirAndFile mirrors a whole tree. CopyFilesToDir copies the files that match a search pattern
 * and returns their names. DeleteFiles removes matching files, and DeleteDir removes a folder
 * after optionally mirroring it to a sibling backup through CopyDirAndFile. Each method reaches
 * subfolders by calling itself with the combined child paths. Any exception becomes a MessageBox
 * instead of being thrown, so the caller keeps running after a failure; every method except
 * CopyDirAndFile records its backups, copies and deletions through VertAdMigrator.logger.
 */
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.Collections.Specialized;

namespace VerticalAdMigrator
{
    class AmFileUtils
    {
        /// <summary>
        /// Copies every file and subfolder of source into target and returns false if any copy at
        /// any depth fails. DeleteDir relies on that result to decide whether it may delete the
        /// original.
        /// </summary>
        public static bool CopyDirAndFile(string source, string target, bool overwrite)
        {
            try
            {

                // A missing source counts as success, so DeleteDir still goes on to delete in that
                // case.
                if (!Directory.Exists(source))
                {
                    return true;
                }
                // With overwrite set, an existing target is wiped first, so files that are not in
                // the source do not survive in the copy.
                if (Directory.Exists(target) && overwrite)
                {
                    Directory.Delete(target, true);
                    Directory.CreateDirectory(target);
                }

                if (!Directory.Exists(target))
                {
                    Directory.CreateDirectory(target);
                }

                //copy files to destination
                string[] files = Directory.GetFiles(source);
                foreach (string file in files)
                {
                    string fileName = Path.GetFileName(file);
                    string src = Path.Combine(source, fileName);
                    string dest = Path.Combine(target, fileName);
                    // Without overwrite, files already in the target are kept. File.Copy is then
                    // only reached for new files, so its overwrite flag never has to replace
                    // anything.
                    if (!File.Exists(dest) || overwrite)
                    {
                        File.Copy(src, dest, overwrite);
                    }
                }

                //copy subfolders to destination
                string[] subDirs = Directory.GetDirectories(source);
                foreach (string subdir in subDirs)
                {
                    string subdirName = Path.GetFileName(subdir);
                    string src = Path.Combine(source, subdirName);
                    string dest = Path.Combine(target, subdirName);
                    // The first failing subfolder stops the remaining siblings, and its false
                    // result travels up through every caller.
                    if (!CopyDirAndFile(src, dest, overwrite))
                    {
                        return false;
                    }
                }
            }
            catch
            {
                // A failure inside a nested call is caught and reported at that level, which then
                // returns false normally. The user therefore sees one message per failure, not one
                // per recursion level.
                MessageBox.Show("Error in copying folder from \"" + source + "\" to \"" + target + "\"", "Folder Copy Error");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copy files matching certain extension from source folder to target folder
        /// </summary>
        /// <param name="oldDir">Source folder</param>
        /// <param name="newDir">Target folder</param>
        /// <param name="fileExtension">File extension</param>
        /// <param name="bRecursive">Whether to copy files in subfolders recursively</param>
        /// <param name="bOverwrite">Whether to overwrite existing file in target folder</param>
        public static StringCollection CopyFilesToDir(string oldDir, string newDir, string fileExtension, bool bRecursive, bool bOverwrite, bool bBackup)
        {
            // Holds bare file names without folders, so files with the same name in different
            // subfolders each add an entry. The migrate callers in the rule classes ignore this
            // result.
            StringCollection copiedFileNameList = new StringCollection();
            try
            {
                if (!Directory.Exists(oldDir))
                {
                    return copiedFileNameList;
                }

                DirectoryInfo oldDirInfo = new DirectoryInfo(oldDir);
                // fileExtension is used as a search pattern such as "*.dwg" or "*". The target
                // folder is created next even when nothing matches.
                FileInfo[] files = oldDirInfo.GetFiles(fileExtension);
                if (!Directory.Exists(newDir))
                {
                    Directory.CreateDirectory(newDir);
                }

                foreach (FileInfo file in files)
                {
                    string srcFile = Path.Combine(oldDir, file.Name);
                    string destFile = Path.Combine(newDir, file.Name);
                    bool bExist = File.Exists(destFile);
                    if (!bExist || bOverwrite)
                    {
                        // A backup is made only when an existing file is about to be replaced. It
                        // goes to the same name plus ".bak" and replaces any earlier .bak file.
                        if (bExist && bBackup)      //If dest file exist, backup it.
                        {
                            string backupFile = destFile + ".bak";
                            File.Copy(destFile, backupFile, true);
                            VertAdMigrator.logger.LogXMLElement(AmLogOperation.File, AmLogCategory.Backup, "\"" + destFile + "\"");
                        }

                        // When the destination exists, this line is only reached with bOverwrite
                        // true, so the copy never fails merely because the file is already there.
                        File.Copy(srcFile, destFile, bOverwrite);
                        VertAdMigrator.logger.LogXMLElement(AmLogOperation.File, AmLogCategory.Copy, "\"" + srcFile + "\" -> \"" + destFile + "\"");
                        copiedFileNameList.Add(file.Name);
                    }
                }

                if (bRecursive)
                {
                    //copy files in subfolders recursively
                    DirectoryInfo[] subFolders = oldDirInfo.GetDirectories();
                    foreach (DirectoryInfo subfolder in subFolders)
                    {
                        // Each subfolder gets its own call with the matching subfolder of newDir,
                        // and the names it copied are appended to this level's list.
                        StringCollection tmp = CopyFilesToDir(Path.Combine(oldDir, subfolder.Name),
                            Path.Combine(newDir, subfolder.Name), fileExtension, bRecursive, bOverwrite, bBackup);
                        foreach (string item in tmp)
                        {
                            copiedFileNameList.Add(item);
                        }
                    }
                }
            }
            catch
            {
                // The exception is not rethrown. The names copied before the failure are still
                // returned below.
                MessageBox.Show("Error in copying files from \"" + oldDir + "\" to \"" + newDir + "\" with file extension " + fileExtension,
                    "Files Copy Error");
            }

            return copiedFileNameList;
        }

        /// <summary>
        /// Deletes the files in dir that match the search pattern, optionally one level after
        /// another into subfolders. Each file is copied to a ".bak" beside it first when bBackup is
        /// set.
        /// </summary>
        public static void DeleteFiles(string dir, string fileExtension, bool bRecursive, bool bBackup)
        {
            try
            {
                if (Directory.Exists(dir))
                {
                    DirectoryInfo curDirInfo = new DirectoryInfo(dir);
                    // The file list is captured before the loop, so .bak files created during the
                    // loop are not picked up and deleted again.
                    FileInfo[] files = curDirInfo.GetFiles(fileExtension);
                    foreach (FileInfo file in files)
                    {
                        string fileName = Path.Combine(dir, file.Name);
                        if (File.Exists(fileName))
                        {
                            if (bBackup)      //If dest file exist, backup it.
                            {
                                string backupFile = fileName + ".bak";
                                File.Copy(fileName, backupFile, true);
                                VertAdMigrator.logger.LogXMLElement(AmLogOperation.File, AmLogCategory.Backup, "\"" + fileName + "\"");
                            }
                            // The backup runs before the delete. If the backup copy throws,
                            // control jumps to the catch and this file is not deleted.
                            file.Delete();
                            VertAdMigrator.logger.LogXMLElement(AmLogOperation.File, AmLogCategory.Delete, "\"" + fileName + "\"");
                        }
                    }

                    if (bRecursive)
                    {
                        //Delete files in subfolders recursively
                        DirectoryInfo[] subFolders = curDirInfo.GetDirectories();
                        foreach (DirectoryInfo subfolder in subFolders)
                        {
                            DeleteFiles(Path.Combine(dir, subfolder.Name), fileExtension, bRecursive, bBackup);
                        }
                    }
                }
            }
            catch
            {
                MessageBox.Show("Error in deleting files in \"" + dir + "\" with extension " + fileExtension , "Files Delete Error");
            }
        }

        /// <summary>
        /// Deletes a whole folder tree, optionally after mirroring it to a sibling folder. A
        /// missing folder is ignored.
        /// </summary>
        public static void DeleteDir(string dir, bool bBackup)
        {
            try
            {
                if (Directory.Exists(dir))
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(dir);
                    if (bBackup)
                    {
                        VertAdMigrator.logger.LogXMLElement(AmLogOperation.Folder, AmLogCategory.Backup, "\"" + dir + "\"");
                        // For example, "C:\X\Support" is backed up to "C:\X\Support_backup".
                        // CopyDirAndFile is called with overwrite, so an older backup is replaced
                        // entirely.
                        string backupDir = dir + "_backup";
                        // If the backup fails, the folder is left in place. CopyDirAndFile has
                        // already shown its own error message by then.
                        if (!CopyDirAndFile(dir, backupDir, true))
                        {
                            return;
                        }
                    }
                    dirInfo.Delete(true);
                    VertAdMigrator.logger.LogXMLElement(AmLogOperation.Folder, AmLogCategory.Delete, "\"" + dir + "\"");
                }
            }
            catch
            {
                MessageBox.Show("Error in deleting folder \"" + dir + "\"", "Folder Delete Error");
            }
        }
    }
}
