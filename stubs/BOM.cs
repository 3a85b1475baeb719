// Stand-in for the platform's business objects (BrariVan.Core.BOM) that the Dashboard component uses.
using System.Collections.Generic;

namespace BrariVan.Core.BOM
{
    /// <summary>
    /// A list of record ids.
    /// </summary>
    public class IdCollection : List<int>
    {
    }
}

namespace BrariVan.Core.BOM.Security
{
    /// <summary>
    /// The name and password under which a component signs in.
    /// </summary>
    public class ComponentName
    {
        public ComponentName(string name, string password)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}

namespace BrariVan.Core.BOM.Common
{
    /// <summary>
    /// A saved view of a grid or chart: a row of table GridView.
    /// </summary>
    public class GridView
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class GridViewCollection : List<GridView>
    {
    }
}
