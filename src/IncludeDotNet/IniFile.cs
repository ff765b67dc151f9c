using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace IncludeDotNet
{
    /// <summary>
    /// Manages reading and writing INI configuration files.
    /// </summary>
    public class IniFile
    {
        #region Constructors

        /// <summary>
        /// Constructor for IniFile.
        /// </summary>
        /// <param name="iniFilenameAndPath">Optional filename for the .ini file. If one isn't specified,
        /// the application path and filename will be used instead.</param>
        public IniFile(string iniFilenameAndPath = null)
        {
            if (!string.IsNullOrEmpty(iniFilenameAndPath))
            {
                _path = iniFilenameAndPath;
            }

            // Section names and keys are compared ignoring case in every lookup.
            _keyNameReplacePattern = new Regex(KEY_NAME_REPLACE_PATTERN);
            _booleanMatchIfTrue = new Regex(BOOLEAN_MATCH_IF_TRUE);
            _dataStructure = new Dictionary<string, IDictionary<string, object>>(StringComparer.InvariantCultureIgnoreCase);
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Sets the name to use for the top-level section name that represents the configuration object.
        /// </summary>
        public string NameOfRootSection { get; set; }

        /// <summary>
        /// For backwards compatibility only (use GetSections() instead). This method assumes all the keys have the same data type.
        /// </summary>
        [Obsolete("This method assumes all the values are strings. Please use GetParameter() instead.")]
        public Dictionary<string, string> ParseSection(string requestedSectionName)
        {
            var keyvaluepairs = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            var section = string.Empty;

            using (var reader = new StreamReader(IniFilePath))
            {
                while (true)
                {
                    var nextLine = reader.ReadLine();
                    if (nextLine == null) { break; }

                    nextLine = nextLine.TrimEnd('\r');

                    var kvp = nextLine.Split(new[] { '=' }, 2);
                    var key = kvp[0].Trim();

                    // Assumes the header ends with ']' and drops the last character. Keys from
                    // every section with a matching name are added, and a repeated key throws
                    // ArgumentException.
                    if (!string.IsNullOrEmpty(key) && key.Substring(0, 1) == "[")
                    {
                        section = key.Substring(1, key.Length - 2);
                    }
                    else if (!string.IsNullOrEmpty(key))
                    {
                        if ((kvp.Length > 1) && (!string.IsNullOrEmpty(kvp[1])))
                        {
                            if (string.Compare(section, requestedSectionName, StringComparison.InvariantCultureIgnoreCase) == 0)
                            {
                                keyvaluepairs.Add(key, kvp[1].Trim());
                            }
                        }
                    }
                }
            }

            return keyvaluepairs;
        }

        #endregion Properties

        #region Methods - Public

        /// <summary>
        /// Changes the regular expression used to sanitize keys and section names. The default value is "[^a-zA-Z0-9_]". 
        /// This can be used to easily support more user-friendly section or key names if desired.
        /// If the regex pattern is changed after reading or writing an INI file, it may cause errors upon subsequent read
        /// or write methods due to a mismatch in section & key names.
        /// </summary>
        /// <param name="regex">A regex pattern matching the pattern used to remove unsupported characters from section or key names.</param>
        public void SetKeyNameReplacePattern(string regex)
        {
            // The pattern is used on every later lookup and store. Keys stored under the old
            // pattern may no longer match.
            _keyNameReplacePattern = new Regex(regex);
        }

        /// <summary>
        /// Read values from the INI file into memory or, optionally, into an object (like a DTO).
        /// </summary>
        /// <param name="configurationObject">An optional configuration object into which to read the relevant values from the INI.</param>
        public void Read(object configurationObject = null)
        {
            // Clears earlier data first, so when the file is missing this leaves the memory empty
            // instead of stale.
            _dataStructure.Clear();

            if (!File.Exists(IniFilePath))
            {
                return;
            }

            using (var reader = new StreamReader(IniFilePath))
            {
                var section = string.Empty;

                while (true)
                {
                    var nextLine = reader.ReadLine();
                    if (nextLine == null) { break; }

                    nextLine = nextLine.TrimEnd('\r');

                    // The line is split at the first '=' only, so later '=' characters stay inside
                    // the value. "a=b=c" gives key "a" and value "b=c".
                    var kvp = nextLine.Split(new[] { '=' }, 2);
                    var key = kvp[0].Trim();

                    // Lines whose first non-blank character is '#' are comments and are skipped.
                    // ParseSection does not skip them.
                    if (!string.IsNullOrEmpty(key) && key.Substring(0, 1) == "#")
                    {
                        continue;
                    }

                    if (!string.IsNullOrEmpty(key) && key.Substring(0, 1) == "[")
                    {
                        // Assumes the header ends with ']' and drops the last character whatever
                        // it is. Names are not stripped here, but SetParameter strips them on
                        // storage.
                        section = key.Substring(1, key.Length - 2);
                    }
                    else if (!string.IsNullOrEmpty(key))
                    {
                        // A key with no '=' or with nothing after it is ignored. A value of only
                        // spaces passes this check and is stored as an empty string after Trim.
                        if ((kvp.Length > 1) && (!string.IsNullOrEmpty(kvp[1])))
                        {
                            this.SetParameter(section, key, kvp[1].Trim());
                        }
                    }
                }
            }

            if (configurationObject != null)
            {
                this.ParseProperties(configurationObject, this.NameOfRootSection, isReading: true);
                // After values are copied into the object the in-memory data is cleared, so
                // GetParameter calls after this find nothing.
                _dataStructure.Clear();
            }
        }

        /// <summary>
        /// Writes the dictionary or object to the INI file. If an object is passed,
        /// all values are written at once with the top-level property being the section
        /// header and each sub-property being a key-value pair.
        /// </summary>
        /// <param name="configurationObject">An optional configuration object from which to write the INI file values.</param>
        public void Write(object configurationObject = null)
        {
            if (string.IsNullOrEmpty(IniFilePath))
            {
                throw new InvalidOperationException("Unable to find a location for the .ini file.");
            }

            if (configurationObject != null)
            {
                // Passing an object replaces everything in memory, including values set earlier
                // with SetParameter.
                this._dataStructure.Clear();
                this.ParseProperties(configurationObject, this.NameOfRootSection, isReading: false);
            }

            if (_dataStructure == null || _dataStructure.Count == 0)
            {
                throw new InvalidOperationException("No configuration data exists in memory.");
            }

            // Lines end in "\n" only, and the file is UTF-8 without a byte order mark. It is
            // overwritten rather than appended.
            const string newLine = "\n";
            var currentNewLine = string.Empty;

            using (var writer = new StreamWriter(IniFilePath, false, new UTF8Encoding(false)) { NewLine = newLine })
            {
                foreach (var section in _dataStructure)
                {
                    // The first section header has no blank line before it; each later header is
                    // preceded by one.
                    writer.WriteLine($"{currentNewLine}[{section.Key}]");
                    currentNewLine = writer.NewLine;

                    foreach (var key in this._dataStructure[section.Key])
                    {
                        // Clean only the key here since the section has already been cleansed.
                        var cleanedKeyName = _keyNameReplacePattern.Replace(key.Key, string.Empty);
                        writer.WriteLine(string.Format("{0} = {1}", cleanedKeyName, key.Value));
                    }
                }
            }
        }

        /// <summary>
        /// For backwards compatibility only (use GetParameters() instead).
        /// This method assumes all the keys have the same data type.
        /// </summary>
        [Obsolete("This method assumes all the values are the same data type. Please use GetParameter() instead.")]
        public IDictionary<string, T> GetParameters<T>(string sectionName)
        {
            var items = new Dictionary<string, T>();

            if (_dataStructure.ContainsKey(sectionName))
            {
                foreach (var key in this._dataStructure[sectionName])
                {
                    // Each value goes through GetParameter with failIfMissing set, so this throws
                    // if a stored key does not match after stripping.
                    items.Add(key.Key, GetParameter(sectionName, key.Key, defaultValue: default(T), failIfMissing: true));
                }
            }

            return items;
        }

        /// <summary>
        /// Retrieves a strongly-typed parameter value from the loaded INI file values.
        /// </summary>
        /// <typeparam name="T">The data type of the item being requested.</typeparam>
        /// <param name="sectionName">The section of the configuration.</param>
        /// <param name="keyName">The key name within the configuration section.</param>
        /// <param name="defaultValue">The default value to return if there are problems with the data.</param>
        /// <param name="failIfMissing">If true, an exception will be thrown to indicate that configuration data is unreadable or missing.</param>
        /// <returns>The configuration parameter being requested.</returns>
        public T GetParameter<T>(string sectionName, string keyName, T defaultValue, bool failIfMissing)
        {
            // Check to see if there's any configuration data loaded.
            if (failIfMissing)
            {
                if (this._dataStructure == null || this._dataStructure.Count == 0)
                {
                    throw new InvalidOperationException("Configuration file \"" + IniFilePath + "\" is missing or unreadable.");
                }
            }

            // This will replace characters outside of alphanumeric and underscore.
            sectionName = _keyNameReplacePattern.Replace(sectionName, string.Empty);
            keyName = _keyNameReplacePattern.Replace(keyName, string.Empty);

            // Check to see if the section exists.
            if (failIfMissing && !_dataStructure.ContainsKey(sectionName))
            {
                throw new InvalidOperationException("Missing section [" + sectionName + "] in configuration file \"" + IniFilePath + "\".");
            }

            // Check to see if the section key is present.
            if (failIfMissing && !_dataStructure[sectionName].ContainsKey(keyName))
            {
                throw new InvalidOperationException("Missing " + typeof(T).Name.ToLowerInvariant() +
                    " value \"" + keyName + "\" in section [" + sectionName + "] of configuration file \"" + IniFilePath + "\".");
            }

            // Return the requested parameter.
            try
            {
                // When failIfMissing is false, a missing section or key falls through to
                // defaultValue without throwing.
                if (_dataStructure.ContainsKey(sectionName) && _dataStructure[sectionName].ContainsKey(keyName))
                {
                    var value = _dataStructure[sectionName][keyName].ToString();

                    if (typeof(T) == typeof(bool) || typeof(T).BaseType == typeof(bool))
                    {
                        // A value counts as true only when its first character is Y, T, J or 1, in
                        // either case. "yes", "True" and "1" are true; "no", "0" and an empty
                        // string are false. The value is never rejected.
                        return (T)Convert.ChangeType(_booleanMatchIfTrue.IsMatch(value), typeof(bool));
                    }

                    // Enum names are matched ignoring case. An unknown name makes Enum.Parse throw
                    // ArgumentException, which returns defaultValue.
                    if (typeof(T) == typeof(System.Enum) || typeof(T).BaseType == typeof(System.Enum))
                    {
                        return (T)Enum.Parse(typeof(T), value, ignoreCase: true);
                    }

                    var converter = TypeDescriptor.GetConverter(typeof(T));
                    if (converter != null)
                    {
                        // Converter failures other than InvalidCastException or ArgumentException,
                        // such as a FormatException from a non-numeric string, are not caught here
                        // and reach the caller.
                        return (T)converter.ConvertFromString(value);
                    }
                }
            }
            catch (System.InvalidCastException) { return defaultValue; }
            catch (ArgumentException) { return defaultValue; }

            return defaultValue;
        }

        /// <summary>
        /// Sets the value into the INI configuration dictionary.
        /// </summary>
        /// <param name="sectionName">The section of the configuration.</param>
        /// <param name="keyName">The key name within the configuration section.</param>
        /// <param name="value">The value to place into the configuration dictionary.</param>
        public void SetParameter<T>(string sectionName, string keyName, T value)
        {
            // This will replace characters outside of alphanumeric and underscore.
            sectionName = _keyNameReplacePattern.Replace(sectionName, string.Empty);
            keyName = _keyNameReplacePattern.Replace(keyName, string.Empty);

            // Check to see if the section exists, and create it as needed.
            if (!_dataStructure.ContainsKey(sectionName))
            {
                _dataStructure.Add(sectionName, new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase));
            }

            // Check to see if the key exists, and create it as needed.
            if (!_dataStructure[sectionName].ContainsKey(keyName))
            {
                _dataStructure[sectionName].Add(keyName, value);
            }
            else
            {
                // An existing key is overwritten with the string form of the value, while a new
                // key keeps the value object itself. Readers call ToString, so both forms read
                // back the same way.
                _dataStructure[sectionName][keyName] = value.ToString();
            }
        }

        /// <summary>
        /// List of all sections in the INI file.
        /// </summary>
        public IList<string> GetSections()
        {
            var sections = new List<string>();

            foreach (var key in _dataStructure)
            {
                sections.Add(key.Key);
            }

            return sections;
        }

        #endregion Methods - Public

        /// <summary>
        /// Resolved lazily and cached in _path. The first existing file among the candidate folders
        /// wins; otherwise the first folder where a file can be created is chosen. Returns null
        /// when neither succeeds, which Write reports as an error.
        /// </summary>
        public string IniFilePath
        {
            get
            {
                // If the path isn't specified, search for a filename with the app's executable name in the ini & current folders.
                if (string.IsNullOrEmpty(_path))
                {
                    // Uses the entry assembly's file name with ".ini" as the extension. For a
                    // program at C:\Apps\Tool.exe this gives "Tool.ini".
                    var iniFilename = Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetEntryAssembly()?.Location) + ".ini";

                    var iniPaths = new List<string>
                    {
                        Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly()?.Location), iniFilename),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), iniFilename),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), iniFilename),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), iniFilename),
                        Path.Combine(Path.GetTempPath(), iniFilename)
                    };

                    foreach (var iniPath in iniPaths)
                    {
                        if (File.Exists(iniPath))
                        {
                            _path = iniPath;
                            break;
                        }
                    }

                    // If no existing file was found, create one in a folder with write access.
                    if (string.IsNullOrEmpty(_path))
                    {
                        foreach (var iniPath in iniPaths)
                        {
                            try
                            {
                                // The probe file is created and then deleted at once, so after
                                // this the chosen path does not exist yet. Read therefore finds no
                                // file and returns with empty data until Write has run.
                                File.Create(iniPath).Close();
                                File.Delete(iniPath);
                                _path = iniPath;
                                break;
                            }
                            catch (Exception) { /* Suppressed. */ }
                        }
                    }
                }

                return _path;
            }
        }

        /// <summary>
        /// Recursive helper method to handle reading & writing properties of child classes and disregarding outer objects.
        /// For example, an app configuration object with two child properties each containing three more properties will
        /// be collapsed into a single INI section containing key-value pairs with the name of the section being the name of
        /// the parent configuration object, and the keys being the names of each of the properties from the child configuration
        /// objects.
        /// </summary>
        /// <param name="configurationObject">The top (or child) configuration object to parse.</param>
        /// <param name="actualSectionName">The actual name to use for the INI section, where child classes are disregarded.</param>
        /// <param name="isReading">True value indicates read mode; false value indicates write mode.</param>
        private void ParseProperties(object configurationObject, string actualSectionName, bool isReading)
        {
            // Only one level is flattened. Each property whose type has read-write properties
            // becomes its own section named after that property. Every other property becomes a
            // key in actualSectionName.
            foreach (var configSubclass in configurationObject.GetType().GetProperties())
            {
                // Check to see if the type has readable and writable properties of its own.
                var properties = configSubclass.PropertyType.GetProperties().Where(p => p.CanRead && p.CanWrite);
                // A string property has no read-write properties, so it is treated as a plain key.
                if (properties.Any())
                {
                    // Strip the unnecessary characters from the name of the INI section.
                    var sectionName = _keyNameReplacePattern.Replace(configSubclass.Name, string.Empty);

                    foreach (var property in properties)
                    {
                        // Strip the unnecessary characters from the name of the INI key.
                        var keyName = _keyNameReplacePattern.Replace(property.Name, string.Empty);

                        // Read/Write the subclass's properties.
                        var configInstance = configSubclass.GetValue(configurationObject);
                        // Writing into a null child would lose the values, so a null child object
                        // is an error whether reading or writing.
                        if (configInstance == null)
                        {
                            throw new InvalidOperationException(@"Uninitialized properties cannot be populated with values. Please add """
                                + configSubclass.Name + @" { get; set; } = new " + configSubclass.Name
                                + @"();"" to the " + actualSectionName + " configuration class.");
                        }

                        ParseProperty(configInstance, property, keyName, sectionName, isReading);
                    }
                }
                else
                {
                    // Strip the unnecessary characters from the name of the INI key.
                    var keyName = _keyNameReplacePattern.Replace(configSubclass.Name, string.Empty);

                    // Read/Write the existing, non-subclass's properties.
                    ParseProperty(configurationObject, configSubclass, keyName, actualSectionName, isReading);
                }
            }
        }

        /// <summary>
        /// Helper to parse individual property values.
        /// </summary>
        private void ParseProperty(object configurationObject, PropertyInfo property, string actualKeyName, string actualSectionName, bool isReading)
        {
            // In cases of signle-layer properties (no child classes), the configuration object is simply the section name.
            if (string.IsNullOrEmpty(actualSectionName))
            {
                actualSectionName = property.ReflectedType.Name;
            }

            if (isReading)
            {
                // Using the property's type, check to see if there's a suitable data converter available.
                var propConverter = TypeDescriptor.GetConverter(property.PropertyType);
                // A key missing from the file leaves the property unchanged. An unconvertible
                // value throws from the converter.
                if (propConverter != null && _dataStructure.ContainsKey(actualSectionName) && _dataStructure[actualSectionName].ContainsKey(actualKeyName))
                {
                    var rawValue = this._dataStructure[actualSectionName][actualKeyName].ToString();
                    // Uses the invariant culture, so "1.5" reads as one and a half whatever the
                    // machine's culture.
                    property.SetValue(configurationObject, propConverter.ConvertFromInvariantString(rawValue));
                }
            }
            else
            {
                var objectToWrite = property.GetValue(configurationObject);
                // Null properties are skipped, so they write no line at all. The rest are written
                // with the invariant culture, the form that reading expects.
                if (objectToWrite != null)
                {
                    SetParameter(actualSectionName, actualKeyName, TypeDescriptor.GetConverter(property.PropertyType).ConvertToInvariantString(objectToWrite));
                }
            }
        }

        #region Variables

        private readonly IDictionary<string, IDictionary<string, object>> _dataStructure;
        private Regex _keyNameReplacePattern;
        private readonly Regex _booleanMatchIfTrue;
        private string _path;

        /// <summary>
        /// Note that section headers cannot contain '[' or ']'. Keys cannot contain '=' either.
        /// </summary>
        private const string KEY_NAME_REPLACE_PATTERN = "[^a-zA-Z0-9_]";
        private const string BOOLEAN_MATCH_IF_TRUE = "^[YyTtJj1]";

        #endregion Variables
    }
}
