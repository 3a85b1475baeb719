// Stand-in for the platform's localization (BrariVan.Core.Localization): texts from settings section "Localization".
using BrariVan.Core.Configuration;

namespace BrariVan.Core.Localization
{
    public interface ILocalizer
    {
        string this[string key] { get; }

        string GetResourceString(string key);
    }

    public static class Localization
    {
        public static ILocalizer GetDefaultLocalizer()
        {
            return new SettingsLocalizer();
        }

        /// <summary>
        /// Gives the Value of parameter key in section "Localization", else the key itself.
        /// </summary>
        private class SettingsLocalizer : ILocalizer
        {
            public string this[string key]
            {
                get { return GetResourceString(key); }
            }

            public string GetResourceString(string key)
            {
                return ConfigurationSection.GetSection("Localization").GetAttributeValue(key, "Value") ?? key;
            }
        }
    }
}
