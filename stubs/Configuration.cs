// Stand-in for the platform's settings reader (BrariVan.Core.Configuration): reads the XML settings
// file BrariVan.config beside the program, or the file that the variable BRARIVAN_CONFIG names, once.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace BrariVan.Core.Configuration
{
    /// <summary>
    /// One Section of the settings file: its Parameter elements, each with a Name and attributes.
    /// </summary>
    public class ConfigurationSection
    {
        private static XDocument _document;
        private readonly XElement _element;

        private ConfigurationSection(XElement element)
        {
            _element = element;
        }

        /// <summary>
        /// Gets the named section of the settings file; a missing section has no parameters.
        /// </summary>
        public static ConfigurationSection GetSection(string name)
        {
            if (_document == null)
                _document = XDocument.Load(Environment.GetEnvironmentVariable("BRARIVAN_CONFIG")
                    ?? Path.Combine(AppContext.BaseDirectory, "BrariVan.config"));

            return new ConfigurationSection(_document.Root.Elements("Section")
                .FirstOrDefault(s => (string)s.Attribute("Name") == name) ?? new XElement("Section"));
        }

        /// <summary>
        /// Gets the named parameter, or null when the section has none.
        /// </summary>
        public ConfigurationParameter GetParameter(string name)
        {
            XElement parameter = _element.Elements("Parameter").FirstOrDefault(p => (string)p.Attribute("Name") == name);
            return parameter == null ? null : new ConfigurationParameter(parameter);
        }

        /// <summary>
        /// Gets the value of an attribute of the named parameter, or null when either is absent.
        /// </summary>
        public string GetAttributeValue(string parameter, string attribute)
        {
            ConfigurationParameter found = GetParameter(parameter);
            return found == null ? null : found.GetAttribute(attribute)?.Value;
        }
    }

    /// <summary>
    /// One Parameter of a section.
    /// </summary>
    public class ConfigurationParameter
    {
        private readonly XElement _element;

        internal ConfigurationParameter(XElement element)
        {
            _element = element;
        }

        /// <summary>
        /// Gets the named attribute (with its Value), or null when the parameter has none.
        /// </summary>
        public XAttribute GetAttribute(string name)
        {
            return _element.Attribute(name);
        }
    }
}
