/*
 * Base for tests that need both installations on disk and in the registry. The constructor lays
 * them out under a fresh temp folder through StandInInstallation.Lay and points
 * ADMIGRATOR_PRODUCT_FOLDER at the returned install folder. Dispose clears that variable and
 * deletes the whole folder. Helpers build source and target paths under that folder, open or
 * create profile keys under HKEY_CURRENT_USER, rewrite the rules file, and run PreProcess alone or
 * PreProcess followed by Start.
 */
using System;
using System.Collections;
using System.IO;
using Microsoft.Win32;

namespace VerticalAdMigrator.Tests
{
    /// <summary>
    /// Lays out the stand-in source and target installations in a folder of the test's own; the
    /// running product, whose install folder the setting points at, is the target.
    /// </summary>
    public abstract class InstalledProductsTest : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps each test's files apart; the trailing slash lets Source
        /// and Target build paths by plain string concatenation.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "products-" + Guid.NewGuid().ToString("N")) + "/";
        protected readonly string Install;

        protected InstalledProductsTest()
        {
            Install = StandInInstallation.Lay(Folder);
            // The setting is process-wide, so it is cleared again in Dispose.
            Environment.SetEnvironmentVariable("ADMIGRATOR_PRODUCT_FOLDER", Install);
        }

        public virtual void Dispose()
        {
            Environment.SetEnvironmentVariable("ADMIGRATOR_PRODUCT_FOLDER", null);
            // The recursive delete removes both installations and anything a test wrote under
            // them; registry keys made by the helpers below are left in place.
            Directory.Delete(Folder, true);
        }

        protected string Source(string path) => Folder + "source/" + path;
        protected string Target(string path) => Folder + "target/" + path;

        /// <summary>
        /// CreateSubKey opens the key if it exists; an empty subKey gives the profile key itself,
        /// e.g. SourceProfile("", "X") opens ...\Profiles\X with no trailing backslash. The caller
        /// owns the returned key.
        /// </summary>
        protected static RegistryKey SourceProfile(string subKey, string profile = "<<ACADMPP>>")
            => Registry.CurrentUser.CreateSubKey(StandInInstallation.SourceKey + @"\Profiles\" + profile + (subKey.Length > 0 ? @"\" + subKey : ""));

        protected static RegistryKey TargetProfile(string subKey, string profile = "<<ACADMPP>>")
            => Registry.CurrentUser.CreateSubKey(StandInInstallation.TargetKey + @"\Profiles\" + profile + (subKey.Length > 0 ? @"\" + subKey : ""));

        /// <summary>
        /// Registry.GetValue gives null both for a missing key and, with the null default here, for
        /// a missing value; the profile is always &lt;&lt;ACADMPP&gt;&gt;.
        /// </summary>
        protected static object TargetValue(string subKey, string name)
            => Registry.GetValue(@"HKEY_CURRENT_USER\" + StandInInstallation.TargetKey + @"\Profiles\<<ACADMPP>>\" + subKey, name, null);

        /// <summary>Replaces the shipped AmAdMigrator.xml in the running product's folder.</summary>
        protected void WriteRules(string rules)
        {
            // Wraps the fragment in the Migration/Rules envelope, so callers pass only RegRule and
            // FileRule elements; an empty string yields a file with no rules.
            File.WriteAllText(Install + "AmAdMigrator.xml", "<Migration><Rules>" + rules + "</Rules></Migration>");
        }

        protected static void PreProcess()
        {
            VertAdMigrator.PreProcess(StandInInstallation.SourceKey, new ArrayList());
        }

        protected static void Migrate()
        {
            PreProcess();
            VertAdMigrator.Start();
        }
    }
}
