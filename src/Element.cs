/*
 * Groups one Distance, one Duration and a status string into a single entry.
 */
namespace VelveVan
{
    public class Element
    {
        public Distance distance { get; set; }
        public Duration duration { get; set; }
        public string status { get; set; }
    }
}
