/*
 * Top-level holder for a list of Row objects plus a status string.
 */
using System.Collections.Generic;

namespace VelveVan
{
    public class GoogleDistanceClass
    {
        public List<Row> rows { get; set; }
        public string status { get; set; }
    }
}
