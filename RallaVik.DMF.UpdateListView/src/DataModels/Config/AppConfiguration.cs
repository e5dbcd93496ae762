/*
 * Holds the tool's settings: a web application URL plus case-insensitive maps of sites, webs, list
 * titles, view names and view XML configurations. Each map field is readonly, so a setter clears
 * the existing dictionary and passes the incoming one to CopyDictionary instead of replacing the
 * instance. HasLinkedViewConfig and CanRun read these maps to decide whether a run has enough
 * configuration. Clone builds a separate copy, and ToString renders the object as JSON through
 * Serializer.
 */
using RallaVik.DMF.UpdateListView.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RallaVik.DMF.UpdateListView.DataModels.Config
{
    public class AppConfiguration : ICloneable
    {
        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so "Docs" and "docs" are the same entry; the other
        /// four maps work the same way.
        /// </summary>
        private readonly IDictionary<string, bool> _sites = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private readonly IDictionary<string, bool> _webs = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private readonly IDictionary<string, bool> _listTitles = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private readonly IDictionary<string, string> _views = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly IDictionary<string, ViewXmlConfiguration> _viewXml =
            new Dictionary<string, ViewXmlConfiguration>(StringComparer.OrdinalIgnoreCase);
        private string _webAppUrl;
        public string WebAppUrl
        {
            // Null is never returned: the getter turns a null field into an empty string, and the
            // setter stores an empty string for null.
            get => _webAppUrl ?? (_webAppUrl = string.Empty);
            set => _webAppUrl = value ?? string.Empty;
        }
        public IDictionary<string, bool> Sites
        {
            get => _sites;
            set
            {
                // Because the map is cleared first, assigning null leaves an empty map rather than
                // a null one.
                _sites.Clear();
                if (value == null) return;

                value.CopyDictionary(_sites);
            }
        }
        public IDictionary<string, bool> Webs
        {
            get => _webs;
            set
            {
                _webs.Clear();
                if (value == null) return;
                value.CopyDictionary(_webs);
            }
        }
        public IDictionary<string, bool> ListTitles
        {
            get => _listTitles;
            set
            {
                _listTitles.Clear();
                if (value == null) return;
                value.CopyDictionary(_listTitles);
            }
        }
        public IDictionary<string, string> Views
        {
            get => _views;
            set
            {
                _views.Clear();
                if (value == null) return;
                value.CopyDictionary(_views);
            }
        }
        public IDictionary<string, ViewXmlConfiguration> ViewXmlConfigurations
        {
            get => _viewXml;
            set
            {
                _viewXml.Clear();
                if (value == null) return;
                value.CopyDictionary(_viewXml);
            }
        }
        /// <summary>
        /// True when at least one view maps to a non-empty key that exists in ViewXmlConfigurations
        /// and whose configuration reports IsValid; Views {"All Items":"cfg"} with a valid entry
        /// stored under "CFG" counts, since lookups ignore case.
        /// </summary>
        public bool HasLinkedViewConfig => Views.Any(v => v.Value != string.Empty
                                                             && ViewXmlConfigurations.ContainsKey(v.Value)
                                                             && ViewXmlConfigurations[v.Value].IsValid);



        /// <summary>
        /// A run needs both a non-blank web application URL and at least one linked, valid view
        /// configuration.
        /// </summary>
        internal bool CanRun => !string.IsNullOrWhiteSpace(WebAppUrl) && HasLinkedViewConfig;
        public object Clone()
        {
            // Assigning through the property setters fills the new object's own dictionaries
            // instead of sharing this object's instances.
            var appConfiguration = new AppConfiguration
            {
                WebAppUrl = WebAppUrl,
                Sites = Sites,
                Webs = Webs,
                ListTitles = ListTitles,
            };

            Views.CopyDictionary(appConfiguration.Views);
            // Each view XML configuration is passed through its Clone method, so the copy does not
            // hold this object's configuration instances.
            ViewXmlConfigurations.CopyDictionary(appConfiguration.ViewXmlConfigurations, value => (ViewXmlConfiguration)value.Clone());
            return appConfiguration;
        }
        public override string ToString()
        {
            return Serializer.Serialize(this);
        }
    }
}
