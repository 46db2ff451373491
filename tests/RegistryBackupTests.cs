/*
 * Round-trips a registry tree through VerticalRegKeyBackup. The test builds a Catalog key under a
 * unique HKEY_CURRENT_USER path with values of five kinds and two subkeys. It backs the key up,
 * deletes the tree, restores it under its parent, and checks that every value and subkey came
 * back. The backup is taken before the delete, and the restore is given the parent key, since
 * Catalog itself no longer exists by then.
 */
using System;
using Microsoft.Win32;
using VerticalRegBackup;
using Xunit;

namespace VerticalAdMigrator.Tests
{
    /// <summary>Registry tree backup and restore.</summary>
    public class RegistryBackupTests
    {
        [Fact]
        public void CreateBackupRegTree_ThenRestore_BringsBackTheDeletedKeyWithSubkeysAndValues()
        {
            // A fresh GUID per run keeps this tree apart from the trees of other runs.
            string parent = @"Software\VertAdMigratorTests\" + Guid.NewGuid().ToString("N");
            using (RegistryKey catalog = Registry.CurrentUser.CreateSubKey(parent + @"\Catalog"))
            {
                catalog.SetValue("Name", "Parts");
                // DWord, QWord, Binary and MultiString beside the string above, so the restore is
                // checked to keep each kind: Count must read back as int 2 and Size as long 5.
                catalog.SetValue("Count", 2, RegistryValueKind.DWord);
                catalog.SetValue("Size", 5L, RegistryValueKind.QWord);
                catalog.SetValue("Flags", new byte[] { 1, 2 }, RegistryValueKind.Binary);
                catalog.SetValue("Groups", new[] { "Pipe", "Duct" }, RegistryValueKind.MultiString);
                using (RegistryKey sub = catalog.CreateSubKey("Mechanical"))
                    sub.SetValue("Path0", "mech.apc");
                using (RegistryKey sub = catalog.CreateSubKey("Electrical"))
                    sub.SetValue("Path0", "elec.apc");
            }
            var backup = new VerticalRegKeyBackup();
            // A new backup holds nothing yet, so it reports itself not valid.
            Assert.False(backup.IsBackupValid());
            using (RegistryKey catalog = Registry.CurrentUser.OpenSubKey(parent + @"\Catalog"))
                backup.CreateBackupRegTree(catalog);

            Registry.CurrentUser.DeleteSubKeyTree(parent + @"\Catalog");
            // Opened writable because restoring creates Catalog under it.
            using (RegistryKey parentKey = Registry.CurrentUser.OpenSubKey(parent, true))
                backup.RestoreCatalogRegistryFromBackupTree(parentKey);

            using (RegistryKey catalog = Registry.CurrentUser.OpenSubKey(parent + @"\Catalog"))
            {
                Assert.Equal("Parts", catalog.GetValue("Name"));
                Assert.Equal(2, catalog.GetValue("Count"));
                Assert.Equal(5L, catalog.GetValue("Size"));
                Assert.Equal(new byte[] { 1, 2 }, catalog.GetValue("Flags"));
                Assert.Equal(new[] { "Pipe", "Duct" }, catalog.GetValue("Groups"));
            }
            Assert.Equal("mech.apc", Registry.CurrentUser.OpenSubKey(parent + @"\Catalog\Mechanical").GetValue("Path0"));
            Assert.Equal("elec.apc", Registry.CurrentUser.OpenSubKey(parent + @"\Catalog\Electrical").GetValue("Path0"));
        }
    }
}
