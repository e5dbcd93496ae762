/*
 * Lets the user pick one of the Main view model's views, add, delete or import views, and choose
 * or create a named XML configuration for the selected view. Selection lives in each View's
 * Selected flag; SelectView clears every flag before setting one, then raises change notifications
 * for SelectedView and HasSelectedView. Raising SelectedView also rebuilds ConfigNames, the list
 * shown in the XML popup, which is rebuilt again whenever that popup opens. On first load and
 * after every DataContext change, UpdateSelectedView makes sure some view is selected when any
 * exist.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using RallaVik.DMF.UpdateListView.Utilities;
using RallaVik.DMF.UpdateListView.View.Windows;
using RallaVik.DMF.UpdateListView.ViewModels;
using Microsoft.Win32;

namespace RallaVik.DMF.UpdateListView.View.Controls
{
    using View = RallaVik.DMF.UpdateListView.ViewModels.View;

    /// <summary>
    /// Interaction logic for ViewConfigControl.xaml
    /// </summary>
    public partial class ViewConfigControl : UserControl, INotifyPropertyChanged
    {
        private bool _xmlPopupIsOpen;

        private bool _viewsPopupIsOpen;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool XmlPopupIsOpen
        {
            get => _xmlPopupIsOpen;
            set
            {
                // Rebuild the names before the flag changes, so the popup opens showing the
                // current view's configurations.
                if (value) UpdateConfigNames();
                _xmlPopupIsOpen = value;
                OnPropertyChanged();
            }
        }

        public bool ViewsPopupIsOpen
        {
            get => _viewsPopupIsOpen;
            set
            {
                _viewsPopupIsOpen = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// One collection instance that UpdateConfigNames clears and refills from the selected
        /// view.
        /// </summary>
        public ObservableCollection<string> ConfigNames { get; } = new ObservableCollection<string>();

        public bool HasSelectedView => SelectedView != null;

        /// <summary>
        /// If several views are flagged, the first one wins; null when none is flagged or the
        /// DataContext is not a Main.
        /// </summary>
        public View SelectedView => Views?.FirstOrDefault(v => v.Selected);

        /// <summary>
        /// Read from the DataContext on every access, so it is null unless the DataContext is a
        /// Main.
        /// </summary>
        public ObservableCollection<View> Views => (DataContext as Main)?.Views;

        public ViewConfigControl()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Passing null clears every selection. Choosing an already selected view returns early,
        /// but the finally block still raises the notifications, so ConfigNames is rebuilt either
        /// way.
        /// </summary>
        private void SelectView(View view)
        {
            try
            {
                if (!(DataContext is Main viewModel)) return;
                if (view != null && view.Selected) return;
                foreach (var v in viewModel.Views)
                {
                    v.Selected = false;
                }

                if (view != null) view.Selected = true;
            }
            finally
            {
                OnPropertyChanged(nameof(SelectedView));
                OnPropertyChanged(nameof(HasSelectedView));
            }
        }

        private void UpdateConfigNames()
        {
            ConfigNames.Clear();
            // With no selected view the list is left empty.
            if (!(SelectedView is View view)) return;
            foreach (var s in view.ConfigNames)
            {
                ConfigNames.Add(s);
            }
        }

        /// <summary>
        /// Selects the first view when none is flagged; otherwise it re-selects the flagged one,
        /// which returns early in SelectView but still refreshes bindings and ConfigNames for the
        /// new DataContext.
        /// </summary>
        private void UpdateSelectedView()
        {
            if (!(DataContext is Main viewModel)) return;
            if (!viewModel.Views.Any()) return;
            if (!Views.Any(v => v.Selected))
            {
                SelectView(Views.First());
                return;
            }
            SelectView(Views.First(v => v.Selected));
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribe so this runs only on the first load; later DataContext changes are
            // handled in the dependency property override.
            Loaded -= OnLoaded;
            UpdateSelectedView();
        }

        private void SelectView_OnClick(object sender, RoutedEventArgs e)
        {
            ViewsPopupIsOpen = false;
            if (!(sender is FrameworkElement uiElement)) return;
            // The clicked item's DataContext should be a View; anything else becomes null, which
            // clears the selection.
            SelectView(uiElement.DataContext as View);
        }

        private void SelectXmlConfig_OnClick(object sender, RoutedEventArgs e)
        {
            XmlPopupIsOpen = false;
            // The clicked item's DataContext is one of the strings in ConfigNames.
            var configName = (sender as FrameworkElement)?.DataContext?.ToString();
            var view = SelectedView;
            if (view == null) return;
            if (string.IsNullOrWhiteSpace(configName)) return;
            // Only a name the selected view already has can become its current configuration.
            if (!view.ConfigurationExists(configName)) return;
            view.ViewXmlConfigName = configName;
        }

        private void ShowViewsPopup_OnClick(object sender, RoutedEventArgs e)
        {
            ViewsPopupIsOpen = !ViewsPopupIsOpen;
        }
        private void CreateNewConfig_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var view = SelectedView;
                if (view == null) return;
                var inputDialog = new InputDialog("New View Xml Config", "Config Name", "Enter a name to identify the Xml Configuration")
                {
                    InputValidation = (s) =>
                    {
                        // Blank input is rejected with no message. A name the view already has,
                        // such as "Default", returns false with the duplicate message; a new name
                        // returns true with an empty message.
                        if (string.IsNullOrWhiteSpace(s)) return (false, string.Empty);
                        var result = view.ConfigurationExists(s) ? $"Configuration \"{s}\" is already exists." : string.Empty;
                        return (string.IsNullOrEmpty(result), result);
                    }
                };
                VisualHelper.SetChildWindowStartupLocation(this, inputDialog);
                if (inputDialog.ShowDialog() != true) return;
                // ConfigNames is not refreshed here; the new name appears the next time the XML
                // popup opens.
                view.EnsureXmlConfiguration(inputDialog.Input);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
            }
        }

        private void ShowPopup_OnClick(object sender, RoutedEventArgs e)
        {
            XmlPopupIsOpen = !XmlPopupIsOpen;
        }


        private void AddNewView_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(DataContext is Main viewModel)) return;
                var inputDialog = new InputDialog("New View", "View Title", "Enter a View title to check/update")
                {
                    InputValidation = (s) =>
                    {
                        if (string.IsNullOrWhiteSpace(s)) return (false, string.Empty);
                        // Titles are compared ignoring case, so "Tasks" and "tasks" count as
                        // duplicates.
                        var result = viewModel.Views.Any(v => v.Title.Equals(s, StringComparison.OrdinalIgnoreCase)) ? $"View \"{s}\" is already added." : string.Empty;
                        return (string.IsNullOrEmpty(result), result);
                    }
                };
                VisualHelper.SetChildWindowStartupLocation(this, inputDialog);
                if (inputDialog.ShowDialog() != true) return;
                var view = viewModel.AddNewView(inputDialog.Input);
                // The newly added view becomes the selected one.
                SelectView(view);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
            }
        }


        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Any notification named SelectedView rebuilds ConfigNames before listeners are told.
            if (propertyName != null && propertyName.Equals(nameof(SelectedView)))
            {
                UpdateConfigNames();
            }

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == FrameworkElement.DataContextProperty)
            {
                // Queued on the dispatcher instead of running inside the property-change callback.
                Dispatcher.InvokeAsync(UpdateSelectedView);
            }
        }

        private void DeleteView_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is Main viewModel)) return;
            var view = (sender as FrameworkElement)?.DataContext as View;
            if (view == null) return;
            viewModel.RemoveView(view.Title);
            // After removal the first remaining view is selected, or nothing when the list is
            // empty.
            SelectView(viewModel.Views.FirstOrDefault());
        }


        private async void ImportViewXmlConfig_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(DataContext is Main viewModel)) return;
                var fileDialog = new OpenFileDialog
                {
                    Multiselect = false,
                    Filter = "Config Files (*.json)|*.json|All files (*.*)|*.*",
                };
                var initialPath = FileHelper.GetInitialOpenSavePath();
                if (Directory.Exists(initialPath))
                {
                    fileDialog.InitialDirectory = initialPath;
                }

                if (fileDialog.ShowDialog() != true) return;
                var filePath = fileDialog.FileName;
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return;
                // Remembers the chosen folder so the next file dialog can start there.
                FileHelper.UpdateLastLocation(new FileInfo(filePath).DirectoryName);
                await viewModel.ImportViewConfig(filePath);
                // After import the selection resets to the first view.
                SelectView(viewModel.Views.FirstOrDefault());
            }
            catch (Exception ex)
            {
                // The handler is async void, so failures from the dialog or the import are logged
                // here instead of escaping.
                await Logging.LogExceptionAsync(ex);
            }
        }
    }
}
