using System.Windows;

namespace Pelsara.App
{
    /// <summary>
    /// Interaction logic for BackgroundWindow.xaml
    /// </summary>
    public partial class BackgroundWindow 
    {
        /// <summary>
        /// Becomes MainWindow in background mode; the shown code never shows it.
        /// </summary>
        public BackgroundWindow()
        {
            InitializeComponent();
        }
    }
}
