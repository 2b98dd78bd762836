/*
 * Window code-behind that shows a file name, passed in through SetFileWindow, in its FileInfo text
 * element.
 */
using System.Windows;
using System.Windows.Controls;

namespace AirScreenPCServer
{
    /// <summary>
    /// FileWindow.xaml 的交互逻辑
    /// </summary>
    public partial class FileWindow : Window
    {
        public FileWindow()
        {
            InitializeComponent();
        }

        public void SetFileWindow(string fileName)
        {
            FileInfo.Text = fileName;
        }
    }
}
