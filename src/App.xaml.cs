/*
 * Holds an empty startup handler; the application class adds no behaviour of its own.
 */
using System.Windows;

namespace SikiRaku
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
        }
    }
}
