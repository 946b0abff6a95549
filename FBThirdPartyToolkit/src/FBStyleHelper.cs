using System;
using System.Windows;

namespace FBThirdPartyToolkit
{
    public static class FBStyleHelper
    {
        static bool initialized;

        /// <summary>
        /// Merges the toolkit's styles and FBStyleNew's tooltip styles into the application's
        /// resources, once. FBStyleNew builds on this assembly, so its dictionary is named by URI.
        /// </summary>
        public static void Init()
        {
            if (initialized)
                return;
            initialized = true;
            Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary() { Source = new Uri("pack://application:,,,/FBThirdPartyToolkit;component/Themes/Generic.xaml") });
            Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary() { Source = new Uri("pack://application:,,,/FBStyleNew;component/StyleToolTip.xaml") });
        }
    }
}
