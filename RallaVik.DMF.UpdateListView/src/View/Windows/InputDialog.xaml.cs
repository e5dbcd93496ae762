using System;
using System.Windows;
using System.Windows.Controls;

namespace RallaVik.DMF.UpdateListView.View.Windows
{
    /// <summary>
    /// Interaction logic for InputDialog.xaml: asks for one line of text, with an optional check
    /// box; ShowDialog() is true when OK closes it.
    /// </summary>
    public partial class InputDialog
    {
        private Func<string, (bool, string)> _inputValidation;

        public InputDialog(string title, string label, string hint)
        {
            InitializeComponent();
            Title = title;
            LabelText.Text = label;
            HintText.Text = hint;
            Loaded += (sender, e) => InputTextBox.Focus();
        }

        public string Input => InputTextBox.Text;

        /// <summary>
        /// When set, a check box with this text is shown.
        /// </summary>
        public string ToggleOptionText
        {
            get => ToggleOption.Content as string;
            set
            {
                ToggleOption.Content = value;
                ToggleOption.Visibility = string.IsNullOrWhiteSpace(value) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public bool ToggleOptionIsChecked
        {
            get => ToggleOption.IsChecked == true;
            set => ToggleOption.IsChecked = value;
        }

        /// <summary>
        /// OK is enabled only while this answers true; its message is shown under the input.
        /// </summary>
        public Func<string, (bool, string)> InputValidation
        {
            get => _inputValidation;
            set
            {
                _inputValidation = value;
                Validate();
            }
        }

        private void Validate()
        {
            HintText.Visibility = string.IsNullOrEmpty(Input) ? Visibility.Visible : Visibility.Collapsed;
            var (isValid, message) = InputValidation?.Invoke(Input) ?? (true, string.Empty);
            OkButton.IsEnabled = isValid;
            ValidationText.Text = message ?? string.Empty;
        }

        private void InputTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            Validate();
        }

        private void Ok_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
