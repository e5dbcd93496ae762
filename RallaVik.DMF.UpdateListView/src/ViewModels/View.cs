/*
 * Represents one list view and the named XML configuration it edits, exposing that configuration's
 * fields for data binding. The configurations live in a dictionary passed in by the caller and
 * shared by reference, so configurations added here appear to every other holder of that
 * dictionary. Every XML-related property reads through XmlConfig, the entry for the current
 * ViewXmlConfigName. Each setter raises notifications for the properties derived from what it
 * changed.
 */
using RallaVik.DMF.UpdateListView.DataModels.Config;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RallaVik.DMF.UpdateListView.ViewModels
{
    public class View : ViewModelBase
    {
        private readonly IDictionary<string, ViewXmlConfiguration> _viewXmlConfigurations;
        private bool _selected;
        private string _viewXmlConfigName;
        public ICollection<string> ConfigNames => _viewXmlConfigurations.Keys;
        /// <summary>
        /// Requires ViewXmlConfigName to name an entry; the constructor and EnsureXmlConfiguration
        /// add one whenever a non-blank name is missing.
        /// </summary>
        internal ViewXmlConfiguration XmlConfig => _viewXmlConfigurations[ViewXmlConfigName];

        public string Title { get; }

        public bool Selected
        {
            get => _selected;
            internal set
            {
                _selected = value;
                OnPropertyChanged(nameof(Selected));
            }
        }

        public string ViewXmlConfigName
        {
            get => _viewXmlConfigName;
            set
            {
                // Blank names are ignored without any notification, so the view keeps its current
                // configuration.
                if (string.IsNullOrWhiteSpace(value)) return;
                if (_viewXmlConfigName != value)
                {
                    // EnsureXmlConfiguration stores the name itself and re-enters this setter,
                    // where the names now match and only the notifications run. It refuses only
                    // blank names.
                    if (!EnsureXmlConfiguration(value)) return;
                    _viewXmlConfigName = value;
                }
                // Changing the configuration name could mean that different XML will now be used
                // (if there is no existing configuration with the specified name we start from empty XML).
                OnPropertyChanged(nameof(ViewXmlConfigName));
                OnPropertyChanged(nameof(ExistingXml));
                OnPropertyChanged(nameof(NewXml));
                OnPropertyChanged(nameof(UseReplaceXml));
                OnPropertyChanged(nameof(UseSetXml));
                OnPropertyChanged(nameof(SupportsReplaceWith));
                OnPropertyChanged(nameof(SupportsSetTo));
                OnPropertyChanged(nameof(IsValid));
            }
        }

        public string ExistingXml
        {
            get => XmlConfig.ExistingXml;
            set
            {
                XmlConfig.ExistingXml = value;
                // Replacing needs existing XML to search for, so clearing it switches the view out
                // of replace mode.
                if (string.IsNullOrWhiteSpace(value)) XmlConfig.ReplaceXml = false;

                OnPropertyChanged(nameof(ExistingXml));
                OnPropertyChanged(nameof(UseReplaceXml));
                OnPropertyChanged(nameof(UseSetXml));
                OnPropertyChanged(nameof(SupportsReplaceWith));
                OnPropertyChanged(nameof(IsValid));
            }
        }

        public string NewXml
        {
            get => XmlConfig.NewXml;
            set
            {
                XmlConfig.NewXml = value;
                // Same rule as in ExistingXml: replace mode stays off while there is no existing
                // XML.
                if (string.IsNullOrWhiteSpace(ExistingXml)) XmlConfig.ReplaceXml = false;

                OnPropertyChanged(nameof(NewXml));
                OnPropertyChanged(nameof(UseReplaceXml));
                OnPropertyChanged(nameof(UseSetXml));
                OnPropertyChanged(nameof(SupportsReplaceWith));
                OnPropertyChanged(nameof(SupportsSetTo));
                OnPropertyChanged(nameof(IsValidNewXml));
                OnPropertyChanged(nameof(IsValid));
            }
        }

        public bool UseReplaceXml
        {
            get => XmlConfig.ReplaceXml;
            set
            {
                XmlConfig.ReplaceXml = value;

                OnPropertyChanged(nameof(UseReplaceXml));
                OnPropertyChanged(nameof(UseSetXml));
                OnPropertyChanged(nameof(IsValid));
            }
        }

        public bool UseSetXml => XmlConfig.SetXml;

        public bool SupportsReplaceWith => !string.IsNullOrWhiteSpace(ExistingXml) && !string.IsNullOrWhiteSpace(NewXml);

        public bool SupportsSetTo => !string.IsNullOrWhiteSpace(NewXml);

        /// <summary>
        /// SupportsReplaceWith implies SupportsSetTo, so this comes down to the configuration being
        /// valid and NewXml not being blank.
        /// </summary>
        public bool IsValid => XmlConfig.IsValid && (SupportsReplaceWith || SupportsSetTo);

        public bool IsValidNewXml => XmlConfig.IsValidNewXml;

        internal View(string title, string viewXmlConfigName, IDictionary<string, ViewXmlConfiguration> viewXmlConfigurations)
        {
            Title = title;
            _viewXmlConfigName = viewXmlConfigName;
            // Kept by reference; this object adds entries to the caller's dictionary.
            _viewXmlConfigurations = viewXmlConfigurations;

            // if the configuration name is set but it doesn't exist, create an empty config of the same name
            if (!string.IsNullOrWhiteSpace(viewXmlConfigName) && !ConfigurationExists(viewXmlConfigName))
            {
                _viewXmlConfigurations.Add(viewXmlConfigName, new ViewXmlConfiguration());
            }
        }

        public bool ConfigurationExists(string name)
        {
            // A linear scan of the keys that ignores case, so "Default" matches a key stored as
            // "default".
            return !string.IsNullOrWhiteSpace(name) && _viewXmlConfigurations.Keys.Any(k => k.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        public bool EnsureXmlConfiguration(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            if (ConfigurationExists(name))
            {
                _viewXmlConfigName = name;
                // Setting the field first makes the setter see no change, so it only raises the
                // notifications.
                ViewXmlConfigName = name;
                return true;
            }

            // if the config name doesn't exist, create a new empty XML configuration
            _viewXmlConfigurations.Add(name, new ViewXmlConfiguration());
            // ConfigNames returns the live key collection, so this notification is all bindings
            // need to list the new name.
            OnPropertyChanged(nameof(ConfigNames));
            _viewXmlConfigName = name;
            ViewXmlConfigName = name;
            return true;
        }
    }
}
