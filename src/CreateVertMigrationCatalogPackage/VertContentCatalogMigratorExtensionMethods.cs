/*
 * Adds a string extension, WrapBy, returning the input with the given text placed before and after
 * it.
 */
namespace VerticalAdMigrator
{
    public static class VertContentCatalogMigratorExtensionMethods
    {
        public static string WrapBy(this string str, string c)
        {
            var builder = new System.Text.StringBuilder(str.Length + c.Length + c.Length);
            return builder.Append(c).Append(str).Append(c).ToString();
        }
    }
}
