#region Usings

using RallaVik.DMF.UpdateListView.Utilities;
using RallaVik.DMF.UpdateListView.View.Controls;
using RallaVik.DMF.UpdateListView.View.Pages;
using RallaVik.DMF.UpdateListView.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using VisualHelper = RallaVik.DMF.UpdateListView.Utilities.VisualHelper;

#endregion

namespace RallaVik.DMF.UpdateListView.View.Controls
{
	/// <summary>
	/// Interaction logic for CollectionSelectionControl.xaml
	/// </summary>
	public partial class CollectionSelectionControl : UserControl, INotifyPropertyChanged
	{
		#region Fields

		/// <summary>
		/// These are settable from page XAML. Collection replacement is handled in the
		/// OnPropertyChanged override, not in a metadata callback.
		/// </summary>
		private static readonly DependencyProperty s_collectionTitleProperty = DependencyProperty.Register(
			nameof(CollectionTitle), typeof(string), typeof(CollectionSelectionControl));

		private static readonly DependencyProperty s_collectionProperty = DependencyProperty.Register(
			nameof(Collection), typeof(ICollection<SelectableSharePointObject>), typeof(CollectionSelectionControl));

		private static readonly DependencyProperty s_nextEnabledProperty = DependencyProperty.Register(
			nameof(NextEnabled), typeof(bool), typeof(CollectionSelectionControl));

		/// <summary>
		/// The defaults show Back hidden, Next shown with the label "Next", and Run hidden. A page
		/// sets ShowRunButton to offer Run.
		/// </summary>
		private static readonly DependencyProperty s_nextButtonLabelProperty = DependencyProperty.Register(
			nameof(NextButtonLabel), typeof(string), typeof(CollectionSelectionControl), new PropertyMetadata("Next"));
		
		private static readonly DependencyProperty s_showBackButtonProperty = DependencyProperty.Register(
			nameof(ShowBackButton), typeof(bool), typeof(CollectionSelectionControl), new PropertyMetadata(false));

		private static readonly DependencyProperty s_showNextButtonProperty = DependencyProperty.Register(
			nameof(ShowNextButton), typeof(bool), typeof(CollectionSelectionControl), new PropertyMetadata(true));

		private static readonly DependencyProperty s_showRunButtonProperty = DependencyProperty.Register(
			nameof(ShowRunButton), typeof(bool), typeof(CollectionSelectionControl), new PropertyMetadata(false));

		/// <summary>
		/// Plain CLR state raised through INotifyPropertyChanged. The XAML binds to this control
		/// itself as its DataContext.
		/// </summary>
		private string _inputText;
		private bool _canReload;

		#endregion Fields

		#region PropertyChanged

		/// <summary>
		/// The property changed.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		#endregion PropertyChanged

		#region Bindable Properties

		public string CollectionTitle
		{
			get
			{
				return (string)GetValue(s_collectionTitleProperty);
			}
			set
			{
				SetValue(s_collectionTitleProperty, value);
			}
		}

		public ICollection<SelectableSharePointObject> Collection
		{
			get
			{
				return (ICollection<SelectableSharePointObject>)GetValue(s_collectionProperty);
			}
			set
			{
				SetValue(s_collectionProperty, value);
			}
		}

		public bool NextEnabled
		{
			get
			{
				return (bool)GetValue(s_nextEnabledProperty);
			}
			set
			{
				SetValue(s_nextEnabledProperty, value);
			}
		}

		public string NextButtonLabel
		{
			get
			{
				return (string)GetValue(s_nextButtonLabelProperty);
			}
			set
			{
				SetValue(s_nextButtonLabelProperty, value);
			}
		}

		public bool ShowBackButton
		{
			get
			{
				return (bool)GetValue(s_showBackButtonProperty);
			}
			set
			{
				SetValue(s_showBackButtonProperty, value);
			}
		}

		public bool ShowNextButton
		{
			get
			{
				return (bool)GetValue(s_showNextButtonProperty);
			}
			set
			{
				SetValue(s_showNextButtonProperty, value);
			}
		}

		public bool ShowRunButton
		{
			get
			{
				return (bool)GetValue(s_showRunButtonProperty);
			}
			set
			{
				SetValue(s_showRunButtonProperty, value);
			}
		}

		/// <summary>
		/// Gets the visibility of the No Items label.
		/// </summary>
		/// <value>The no items visibility.</value>
		public Visibility NoItemsVisibility => (Collection != null && Collection.Any()) ? Visibility.Collapsed : Visibility.Visible;

		#endregion Bindable Properties

		#region Public Properties

		public string InputText
		{
			get
			{
				return _inputText;
			}
			set
			{
				// Keep this order. InputTextFilter must be recomputed before the notifications
				// below, because the item-visibility MultiBinding and both counts read it.
				_inputText = value;
				OnPropertyChanged();
				OnPropertyChanged(nameof(InputTextIsEmpty));

				InputTextFilter = SelectableSharePointObject.GetSplitFilter(value);

				OnPropertyChanged(nameof(InputTextFilter));
				OnPropertyChanged(nameof(CollectionCount));
				OnPropertyChanged(nameof(VisibleCollectionCount));
			}
		}

		/// <summary>
		/// Gets a value indicating whether the input text is empty.
		/// </summary>
		/// <value><c>true</c> if the input text is empty; otherwise, <c>false</c>.</value>
		public bool InputTextIsEmpty => string.IsNullOrEmpty(InputText);

		public bool CanReload
		{
			get
			{
				return _canReload;
			}
			set
			{
				_canReload = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Gets the collection count.
		/// </summary>
		/// <value>The collection count.</value>
		public int CollectionCount => Collection?.Count ?? 0;

		/// <summary>
		/// Gets the count of the collection that matches the filter.
		/// </summary>
		/// <value>The count of the visible collection.</value>
		public int VisibleCollectionCount
		{
			get
			{
				if (Collection == null || !Collection.Any())
				{
					return 0;
				}

				return Collection.Count(x => x.PassesFilter(InputTextFilter));
			}
		}

		/// <summary>
		/// Starts as an empty array, so SelectFiltered_OnClick can call Any() before any text is
		/// typed.
		/// </summary>
		public string[] InputTextFilter { get; private set; } = Array.Empty<string>();

		#endregion

		#region Constructor

		/// <summary>
		/// Initializes a new instance of the <see cref="CollectionSelectionControl"/> class.
		/// </summary>
		public CollectionSelectionControl()
		{
			InitializeComponent();

			// Loaded and Unloaded pair the CollectionChanged subscription, so a longer-lived
			// collection does not keep referencing this control after it leaves the tree.
			Unloaded += OnUnloaded;
			Loaded += OnLoaded;
		}

		#endregion Constructor

		#region Private Methods

		/// <summary>
		/// Gets the parent reload page.
		/// </summary>
		/// <returns>IReloadPage.</returns>
		private IReloadPage GetParentReloadPage()
		{
			// Returns null when there is no Page ancestor or the page does not implement
			// IReloadPage.
			if (!VisualHelper.TryGetParent(this, out Page page))
			{
				return null;
			}

			return page as IReloadPage;
		}

		#endregion Private Methods

		#region Event Handlers

		/// <summary>
		/// Called when this instance is loaded.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The e.</param>
		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			if (Collection is ObservableCollection<SelectableSharePointObject> collection)
			{
				collection.CollectionChanged += Collection_OnCollectionChanged;
			}

			// Check that page is a ReloadPage
			CanReload = GetParentReloadPage() != null;
		}

		/// <summary>
		/// Called when this instance is unloaded.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The e.</param>
		private void OnUnloaded(object sender, RoutedEventArgs e)
		{
			if (Collection is ObservableCollection<SelectableSharePointObject> collection)
			{
				collection.CollectionChanged -= Collection_OnCollectionChanged;
			}
		}

		/// <summary>
		/// Handles the OnCollectionChanged event of the Collection control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="NotifyCollectionChangedEventArgs"/> instance containing the event data.</param>
		private void Collection_OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// The empty-state label and both counts depend on item adds and removals.
			OnPropertyChanged(nameof(NoItemsVisibility));
			OnPropertyChanged(nameof(CollectionCount));
			OnPropertyChanged(nameof(VisibleCollectionCount));
		}

		/// <summary>
		/// Sets the selected state.
		/// </summary>
		/// <param name="collection">The collection.</param>
		/// <param name="setTo">if set to <c>true</c> [set to].</param>
		private static void SetSelected(ICollection<SelectableSharePointObject> collection, bool setTo)
		{
			// A null collection leaves nothing to change.
			if (collection == null)
			{
				return;
			}
			
			foreach (SelectableSharePointObject item in collection)
			{
				item.Selected = setTo;
			}
		}

		/// <summary>
		/// Handles the Next button click
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
		private void Next_OnClick(object sender, RoutedEventArgs e)
		{
			// Does nothing when there is no MainContent ancestor.
			if (VisualHelper.TryGetParent(this, out MainContent content))
			{
				content.NextPage();
			}
		}

		/// <summary>
		/// Handles the Back button click.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
		private void Back_OnClick(object sender, RoutedEventArgs e)
		{
			if (VisualHelper.TryGetParent(sender as DependencyObject, out MainContent content))
			{
				content.PreviousPage();
			}
		}

		/// <summary>
		/// Handles the Click of the run button.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
		private async void Run_OnClick(object sender, RoutedEventArgs e)
		{
			// An exception escaping an async void handler is rethrown on the dispatcher. Catching
			// it here logs it instead.
			try
			{
				if (!VisualHelper.TryGetParent(sender as DependencyObject, out MainContent content))
				{
					return;
				}

				// Run happens only when the MainContent's DataContext is a Main instance.
				if (content.DataContext is Main vm)
				{
					await vm.RunAsync();
				}
			}
			catch (Exception ex)
			{
				await Logging.LogExceptionAsync(ex);
			}
		}

		/// <summary>
		/// Handles the SelectAll button click.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
		private void SelectAll_OnClick(object sender, RoutedEventArgs e)
		{
			// Toggles the selection. If every item is already selected, all are cleared; otherwise
			// all are selected. With 2 of 3 selected, all 3 become selected, and a second click
			// clears all 3. An empty collection gives setTo false, which is a no-op, and with no
			// collection there is nothing to toggle.
			if (Collection == null)
			{
				return;
			}

			bool selectAll = !Collection.All(s => s.Selected);

			SetSelected(Collection, selectAll);
		}

		/// <summary>
		/// Handles the SelectFiltered button click.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
		private void SelectFiltered_OnClick(object sender, RoutedEventArgs e)
		{
			ICollection<SelectableSharePointObject> source = Collection;
			if (source == null)
			{
				return;
			}

			// With no filter terms this acts as Select All. Otherwise only matching items toggle.
			// If 4 items match and 1 is selected, all 4 become selected and the rest stay
			// unchanged.
			if (InputTextFilter.Any())
			{
				source = Collection.Where(x => x.PassesFilter(InputTextFilter)).ToList();
			}

			bool selectAll = !source.All(s => s.Selected);

			SetSelected(source, selectAll);
		}

		/// <summary>
		/// Called when this object raises the specified property changed.
		/// </summary>
		/// <param name="propertyName">Name of the property.</param>
		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

		/// <summary>
		/// Called when [property changed].
		/// </summary>
		/// <param name="e">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			// Runs for every dependency property change. Only Collection needs rewiring.
			base.OnPropertyChanged(e);

			if (e.Property != s_collectionProperty)
			{
				return;
			}

			// Moves the handler from the replaced collection to the new one, so the old one stops
			// notifying this control. Before the control loads, OnLoaded adds it instead, so it is
			// added once.
			if (e.OldValue is ObservableCollection<SelectableSharePointObject> oldCollection)
			{
				oldCollection.CollectionChanged -= Collection_OnCollectionChanged;
			}

			if (IsLoaded && e.NewValue is ObservableCollection<SelectableSharePointObject> collection)
			{
				collection.CollectionChanged += Collection_OnCollectionChanged;
			}

			// A new collection may differ in emptiness and counts from the old one.
			OnPropertyChanged(nameof(NoItemsVisibility));
			OnPropertyChanged(nameof(CollectionCount));
			OnPropertyChanged(nameof(VisibleCollectionCount));
		}

		/// <summary>
		/// Handles the Reload button click.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
		private async void Reload_OnClick(object sender, RoutedEventArgs e)
		{
			// An exception escaping an async void handler is rethrown on the dispatcher. Catching
			// it here logs it instead.
			try
			{
				IReloadPage reloadPage = GetParentReloadPage();
				if (reloadPage != null)
				{
					await reloadPage.ReloadAsync();
				}
			}
			catch (Exception ex)
			{
				await Logging.LogExceptionAsync(ex);
			}
		}

		#endregion Event Handlers
	}
}
