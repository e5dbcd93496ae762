namespace RallaVik.DMF.UpdateListView.View.Pages
{
    /// <summary>
    /// Interaction logic for WebsPage.xaml
    /// </summary>
    public partial class WebsPage
    {
        public WebsPage()
        {
            InitializeComponent();
        }
    }
}
