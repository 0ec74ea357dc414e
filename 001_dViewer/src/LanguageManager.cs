/*
 * Swaps the active language resource dictionary. Setting CurrentLanguage to a different dictionary
 * merges it into the application resources as the last dictionary. In WPF the last merged
 * dictionary wins lookups, so its strings replace earlier ones.
 */
using System.Windows;
using System.Collections.Generic;

namespace d_Viewer
{
    public class LanguageManager
    {
        static ResourceDictionary currentLanguage;
        public static ResourceDictionary CurrentLanguage
        {
            get => currentLanguage; set
            {
                // Setting the same instance again does nothing.
                if (currentLanguage != value)
                {
                    currentLanguage = value;
                    UpdateLanguage();
                }
            }
        }

        private static void UpdateLanguage()
        {
            // An already merged dictionary is removed and added again to move it to the end. The
            // previously set dictionary is left in place, and the newest one wins lookups for keys
            // both define.
            if (System.Windows.Application.Current.Resources.MergedDictionaries.Contains(currentLanguage))
            {
                System.Windows.Application.Current.Resources.MergedDictionaries.Remove(currentLanguage);
                System.Windows.Application.Current.Resources.MergedDictionaries.Add(currentLanguage);
            }
            else
            {
                System.Windows.Application.Current.Resources.MergedDictionaries.Add(currentLanguage);
            }
        }

    }
}
