/*
 * Switches the UI resource culture back and forth between English and the culture captured on
 * first use, with a static flag tracking which one is active. After each switch it passes the new
 * culture to the connector and refreshes the App.xaml data provider so bound strings update.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows;

using VGRecoveryServer.Common.Client;
using VGRecoveryServer.Client.Properties;

namespace VGRecoveryServer.Client
{
    public class CultureResources
    {
        /// <summary>
        /// Cached on first access and never reset.
        /// </summary>
        private static ObjectDataProvider m_provider;

        /// <summary>
        /// Captured from CurrentCulture on the first GetLanguage or ChangeCulture call, so later
        /// CurrentCulture changes are ignored.
        /// </summary>
        private static CultureInfo localCulture = null;
        /// <summary>
        /// Starts true, so the first ChangeCulture switches to English.
        /// </summary>
        internal static bool localCultureActive = true;

        public Resources GetResourceInstance()
        {
            return new Resources();
        }

        public static ObjectDataProvider ResourceProvider
        {
            get
            {
                if (m_provider == null)
                    m_provider = (ObjectDataProvider)Application.Current.FindResource("Resources");
                return m_provider;
            }
        }


        internal static string GetLanguage()
        {
            if (localCulture == null)
                localCulture = CultureInfo.CurrentCulture;

            if (localCultureActive)
                return localCulture.TwoLetterISOLanguageName.ToLower();
            else
                return "en";
        }

        public static void ChangeCulture(Connector connector)
        {
            if (localCulture == null)
                localCulture = CultureInfo.CurrentCulture;

            // For example, with de-DE captured, the first call sets "en" and clears the flag, and
            // the second call restores de-DE.
            if (localCultureActive == true)
            {
                Resources.Culture = new CultureInfo("en");
                localCultureActive = false;
            }
            else
            {
                Resources.Culture = localCulture;
                localCultureActive = true;
            }
            connector.ChangeCulture(Resources.Culture);

            // Re-queries the provider so bindings to it pick up strings in the new culture.
            ResourceProvider.Refresh();
        }
    }
}
