/*
 * Plain data holder pairing a display text with an integer value.
 */
namespace VelveVan
{
    public class Duration
    {
        public string text { get; set; }
        public int value { get; set; }
    }
}
