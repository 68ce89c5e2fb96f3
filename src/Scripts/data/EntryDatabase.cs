/*
 * Groups string entries under named categories, with EntryDatabase holding a list of EntryCategory
 * records.
 */
using System.Collections.Generic;

namespace UltrakillLayerConfigurator.Data
{
    [System.Serializable]
    public class EntryCategory
    {
        public string name;
        public List<string> entries;
    }

    public class EntryDatabase
    {
        public List<EntryCategory> categories;
    }
}
