using System.Windows;

namespace SikiRaku
{
    /// <summary>
    /// Sends the displayed formula to Microsoft Word as a picture through the clipboard.
    /// </summary>
    public class SendByImage
    {
        public SendByImage(MainWindow_vm vm)
        {
            Clipboard.SetImage(vm.F.DrawCopy());
            SendByMathML.PasteToWord(false);
        }
    }
}
