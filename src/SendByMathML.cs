using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace SikiRaku
{
    /// <summary>
    /// Sends the displayed formula to Microsoft Word as MathML through the clipboard.
    /// </summary>
    public class SendByMathML
    {
        public SendByMathML(MainWindow_vm vm, bool withEnter)
        {
            // The window's own clipboard listener is stopped while the MathML is written, so the
            // formula sent is not taken back in; MathML copied elsewhere is still taken.
            NativeMethods.RemoveClipboardFormatListener(vm.source.Handle);
            vm.ml.ConvToMathMl(vm.F);
            NativeMethods.AddClipboardFormatListener(vm.source.Handle);
            PasteToWord(withEnter);
        }

        /// <summary>
        /// Brings a running Word window to the front and pastes the clipboard into it, then presses
        /// Enter when withEnter is true. With no Word window open the user is asked to open one.
        /// </summary>
        public static void PasteToWord(bool withEnter)
        {
            Process word = Process.GetProcessesByName("WINWORD").FirstOrDefault(p => p.MainWindowHandle != IntPtr.Zero);
            if (word == null)
            {
                MessageBox.Show(MultiLingual.msg_03);
                return;
            }
            Microsoft.VisualBasic.Interaction.AppActivate(word.Id);
            System.Windows.Forms.SendKeys.SendWait("^v");
            if (withEnter)
            {
                System.Windows.Forms.SendKeys.SendWait("{ENTER}");
            }
        }
    }
}
