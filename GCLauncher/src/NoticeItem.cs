/*
 * Plain data object for one notice entry: tag text, title, date string and the brushes that colour
 * its tag.
 */
using System.Windows;
using System.Windows.Media;

namespace GCLauncher
{
    public class NoticeItem
    {
        public string Tag { get; set; }
        public string Title { get; set; }
        public string Date { get; set; }
        public Brush TagFg { get; set; }
        public Brush TagBg { get; set; }
        public Brush TagBorder { get; set; }
    }
}
