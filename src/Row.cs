using System.Collections.Generic;

namespace VelveVan
{
    /// <summary>
    /// One entry of GoogleDistanceClass.rows, holding that row's Element entries.
    /// </summary>
    public class Row
    {
        public List<Element> elements { get; set; }
    }
}
