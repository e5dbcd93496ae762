using System.Windows;
using RallaVik.DMF.UpdateListView.Utilities;
using RallaVik.DMF.UpdateListView.View.Controls;

namespace RallaVik.DMF.UpdateListView.View.Pages
{
    /// <summary>
    /// Interaction logic for WebAppPage.xaml: the web app URL (Main.WebAppUrl).
    /// </summary>
    public partial class WebAppPage
    {
        public WebAppPage()
        {
            InitializeComponent();
        }

        private void Next_OnClick(object sender, RoutedEventArgs e)
        {
            if (VisualHelper.TryGetParent(this, out MainContent content)) content.NextPage();
        }
    }
}
