/*
 * Hosts a Main view model as the DataContext and shows one wizard page at a time in the Frame,
 * choosing the page type from a State value. Each navigation builds a new page that shares the
 * same DataContext, so all pages work on one view model. The page is set from the view model's
 * State on the first Loaded and again whenever the view model raises ConfigStageChanged.
 * PreviousPage and NextPage instead pick the target state from the type of page now shown, and
 * skip the webs page when the view model's Webs is empty.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RallaVik.DMF.UpdateListView.View.Pages;
using RallaVik.DMF.UpdateListView.ViewModels;

namespace RallaVik.DMF.UpdateListView.View.Controls
{
    /// <summary>
    /// MainContent.xaml の相互作用ロジック
    /// </summary>
    public partial class MainContent
    {
        /// <summary>
        /// Registered under the name "App" with MainContent as owner, so the App property can be
        /// set or bound from XAML.
        /// </summary>
        private static readonly DependencyProperty s_appProperty =
            DependencyProperty.Register("App", typeof(IApp), typeof(MainContent));

        public IApp App
        {
            get => (IApp) GetValue(s_appProperty);
            set => SetValue(s_appProperty, value);
        }

        public MainContent()
        {
            // DataContext is set before InitializeComponent, so bindings created while the XAML
            // loads resolve against this view model from the start.
            var viewModel = new Main();
            DataContext = viewModel;
            viewModel.ConfigStageChanged += ViewModel_ConfigStageChanged;
            InitializeComponent();
            Loaded += OnLoaded;
        }

        internal void PreviousPage()
        {
            // Does nothing unless the DataContext is a Main view model.
            if (!(DataContext is Main viewModel)) return;
            switch (Frame.Content)
            {
                case ReviewPage _:
                    SetPageFromState(State.SelectLists);
                    break;
                case ListsPage _:
                    // Example: with Webs empty, going back from ListsPage lands on SitesPage and
                    // skips WebsPage.
                    SetPageFromState(viewModel.Webs.Any() ? State.SelectWebs : State.SelectSites);
                    break;
                case WebsPage _:
                    SetPageFromState(State.SelectSites);
                    break;
                // WebAppPage has no case, so going back from the first page does nothing.
                case SitesPage _:
                    SetPageFromState(State.ViewInfoRequired);
                    break;
                case ViewsPage _:
                    SetPageFromState(State.WebAppUrlRequired);
                    break;
            }
        }

        internal void NextPage()
        {
            if (!(DataContext is Main viewModel)) return;
            switch (Frame.Content)
            {
                // ReviewPage has no case here, so NextPage on the last page does nothing.
                case ListsPage _:
                    SetPageFromState(State.ReadyToRun);
                    break;
                case WebsPage _:
                    SetPageFromState(State.SelectLists);
                    break;
                case SitesPage _:
                    // Mirrors PreviousPage: with no webs, SitesPage goes straight to ListsPage.
                    SetPageFromState(viewModel.Webs.Any() ? State.SelectWebs : State.SelectLists);
                    break;
                case ViewsPage _:
                    SetPageFromState(State.SelectSites);
                    break;
                case WebAppPage _:
                    SetPageFromState(State.ViewInfoRequired);
                    break;
            }
        }

        private void SetPage(Main viewModel)
        {
            // Null when the DataContext is not a Main, for example when called from the event or
            // Loaded handlers.
            if (viewModel == null) return;
            SetPageFromState(viewModel.State);
        }

        private void SetPageFromState(State state)
        {
            switch (state)
            {
                // None is treated as the start of the flow, the same as a missing web application
                // URL.
                case State.None:
                case State.WebAppUrlRequired:
                    Frame.Navigate(new WebAppPage { DataContext = DataContext });
                    break;
                case State.ViewInfoRequired:
                    Frame.Navigate(new ViewsPage { DataContext = DataContext });
                    break;
                case State.SelectSites:
                    Frame.Navigate(new SitesPage { DataContext = DataContext });
                    break;
                case State.SelectWebs:
                    Frame.Navigate(new WebsPage { DataContext = DataContext });
                    break;
                case State.SelectLists:
                    Frame.Navigate(new ListsPage { DataContext = DataContext });
                    break;
                case State.ReadyToRun:
                    Frame.Navigate(new ReviewPage() { DataContext = DataContext });
                    break;
            }
        }

        private void ViewModel_ConfigStageChanged(object sender, EventArgs e)
        {
            SetPage(DataContext as Main);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes first, so the page comes from State only on the first Loaded and not
            // each time the control is reloaded.
            Loaded -= OnLoaded;
            SetPage(DataContext as Main);
        }
    }
}
