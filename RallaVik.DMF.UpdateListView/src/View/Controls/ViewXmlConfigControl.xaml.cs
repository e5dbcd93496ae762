/*
 * Two click handlers switch the bound View between setting its XML and replacing it, by setting
 * UseReplaceXml to false or true. Both do nothing when the DataContext is not a View.
 */
using System.Windows;
using System.Windows.Controls;
using RallaVik.DMF.UpdateListView.ViewModels;

namespace RallaVik.DMF.UpdateListView.View.Controls
{
    using View = RallaVik.DMF.UpdateListView.ViewModels.View;

    /// <summary>
    /// Interaction logic for ViewXmlConfigControl.xaml
    /// </summary>
    public partial class ViewXmlConfigControl : UserControl
    {
        public ViewXmlConfigControl()
        {
            InitializeComponent();
        }

        private void SetTo_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is View viewModel)) return;
            viewModel.UseReplaceXml = false;
        }

        private void ReplaceWith_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is View viewModel)) return;
            viewModel.UseReplaceXml = true;
        }
    }
}
