/*
 * Symbols of the strategy grid's cells: the chart button, the state of a deal (followed or not),
 * the star of a followed deal and the buttons that drop or close it.
 */
namespace SyleDex.Json
{
    public static class Uchars
    {
        public const string CHART = "↗";
        public const string OPEN = "●";
        public const string OK = "✓";
        public const string STAR = "★";
        public const string CUT = "✂";
        public const string CLOSE = "✖";
    }
}
