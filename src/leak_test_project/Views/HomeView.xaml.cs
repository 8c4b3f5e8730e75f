/*
 * Code-behind for the home view; it only loads the XAML.
 */
using System.Windows.Controls;

namespace leak_test_project.Views
{
    public partial class HomeView : UserControl
    {
        public HomeView()
        {
            InitializeComponent();
        }
    }
}
