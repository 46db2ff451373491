namespace VerticalAdMigrator
{
    internal enum AmMigRegAction
    {
        None,           //do nothing
        Retain,         //if destination reg has anything, skip. if not, copy
        Overwrite,      //if destination reg has anything, delete and copy
        /// <summary>
        /// HandleRegRule has no case for Merge, so a rule with this action changes nothing.
        /// </summary>
        Merge,
        Delete          //delete
    }
    internal enum AmMigActionStyle
    {
        One,        //migrate or delete one registry value
        All,        //migrate or delete all registry values under the designated key
        Recursive    //migrate or delete all values (and sub-keys) under the designated key
    }
    public enum AmLogSection
    {
        PreProcess,
        PostProcess
    }
    public enum AmLogOperation
    {
        Registry,
        File,
        Folder,
        Message,
        Error
    }
    public enum AmLogCategory
    {
        Backup,
        RetainAll,
        RetainRecursive,
        RetainFromBackup,
        RetainFromDefault,
        RetainFromSrc,
        OverwriteOne,
        OverwriteAll,
        OverwriteRecursive,
        DeleteOne, DeleteAll, DeleteRecursive, Delete,

        Copy,
        Info
    }

}
