/*
 * One message-box text line with its font size, line spacing and alignment.
 */
using System.Windows;

namespace SikiRaku
{
    public class MessageContnt
    {
        public string Text { get; set; }

        public int FontSize { get; set; }

        public int LineSpacing { get; set; }

        public HorizontalAlignment TextAlignment { get; set; }
    }
}
