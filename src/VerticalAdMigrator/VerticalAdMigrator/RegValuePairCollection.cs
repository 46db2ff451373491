using System.Collections.ObjectModel;

namespace VerticalAdMigrator
{
    /// <summary>
    /// The registry values of one RegItem.
    /// </summary>
    class RegValuePairCollection : Collection<RegValuePair>
    {
    }
}
