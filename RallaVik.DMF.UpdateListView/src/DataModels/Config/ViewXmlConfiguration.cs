/*
 * Holds view XML settings: an existing and a new XML string, which decide between replace mode and
 * set mode. IsValid needs NewXml to pass XmlHelper.IsValidXml and one of the two modes to be on.
 * The result of that check is cached against the current NewXml text. Clone copies both strings
 * and the replace flag but not the cache, and ToString serializes through Serializer.
 */
using RallaVik.DMF.UpdateListView.Utilities;
using System;
using System.Collections.Generic;

namespace RallaVik.DMF.UpdateListView.DataModels.Config
{
    public class ViewXmlConfiguration : ICloneable
    {
        public string ExistingXml { get; set; }
        public string NewXml { get; set; }

        public bool ReplaceXml
        {
            // The flag alone is not enough: with the flag true but ExistingXml blank, this returns
            // false, which lets SetXml turn on instead.
            get { return _replaceXml && !string.IsNullOrWhiteSpace(ExistingXml) && !string.IsNullOrWhiteSpace(NewXml); }
            set { _replaceXml = value; }
        }

        /// <summary>
        /// Set mode is on whenever replace mode is not, so a blank ExistingXml with NewXml filled
        /// sets NewXml outright.
        /// </summary>
        public bool SetXml => !ReplaceXml && !string.IsNullOrWhiteSpace(NewXml);
        public bool IsValidNewXml
        {
            get
            {
                if (string.IsNullOrWhiteSpace(NewXml))
                {
                    return false;
                }

                // A cache hit returns the earlier result without calling XmlHelper again.
                if (_isValidNewXmlDictionary.ContainsKey(NewXml))
                {
                    return _isValidNewXmlDictionary[NewXml];
                }

                // Clearing before the add keeps at most one entry, the last NewXml checked, so
                // editing NewXml forces a fresh check.
                _isValidNewXmlDictionary.Clear();
                if (string.IsNullOrWhiteSpace(NewXml))
                {
                    return false;
                }

                var retVal = XmlHelper.IsValidXml(NewXml);

                _isValidNewXmlDictionary.Add(NewXml, retVal);

                return retVal;
            }
        }

        public bool IsValid
        {
            get { return IsValidNewXml && (ReplaceXml || SetXml); }
        }

        /// <summary>
        /// Replace mode is requested by default.
        /// </summary>
        private bool _replaceXml = true;
        private readonly IDictionary<string, bool> _isValidNewXmlDictionary = new Dictionary<string, bool>();

        /// <summary>
        /// The clone starts with an empty cache and checks NewXml again on its first read.
        /// </summary>
        public object Clone()
        {
            return new ViewXmlConfiguration
            {
                ExistingXml = ExistingXml,
                NewXml = NewXml,
                _replaceXml = _replaceXml,
            };
        }

        public override string ToString()
        {
            return Serializer.Serialize(this);
        }
    }

}
