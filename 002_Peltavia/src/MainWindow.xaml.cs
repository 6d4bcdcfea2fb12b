/*
 * Window whose constructor only loads its XAML; App assigns it as MainWindow without showing it.
 */
namespace Peltavia
{
    using System.Windows;

    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            this.InitializeComponent();
        }
    }
}
