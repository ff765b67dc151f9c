using System;

namespace IncludeDotNet
{
    /// <summary>
    /// The name to be used in an INI file.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public class NameInIniFile : Attribute
    {
        #region Properties

        public string Name { get; set; }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Only stores the given name; the code shown here never reads it.
        /// </summary>
        public NameInIniFile(string name)
        {
            this.Name = name;
        }

        #endregion Constructors
    }
}
