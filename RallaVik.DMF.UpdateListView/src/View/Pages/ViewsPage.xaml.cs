using System.Windows;
using RallaVik.DMF.UpdateListView.Utilities;
using RallaVik.DMF.UpdateListView.View.Controls;

namespace RallaVik.DMF.UpdateListView.View.Pages
{
    /// <summary>
    /// Interaction logic for ViewsPage.xaml: the views and the XML of the selected one.
    /// </summary>
    public partial class ViewsPage
    {
        public ViewsPage()
        {
            InitializeComponent();
        }

        private void Back_OnClick(object sender, RoutedEventArgs e)
        {
            if (VisualHelper.TryGetParent(this, out MainContent content)) content.PreviousPage();
        }

        private void Next_OnClick(object sender, RoutedEventArgs e)
        {
            if (VisualHelper.TryGetParent(this, out MainContent content)) content.NextPage();
        }
    }
}
