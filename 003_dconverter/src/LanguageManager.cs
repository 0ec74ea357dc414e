using System.Windows;

namespace d_converter
{
    /// <summary>
    /// Holds the active language dictionary. Assigning a new one merges it into the application
    /// resources.
    /// </summary>
    public class LanguageManager
    {
        private static ResourceDictionary currentLanguage;

        public static ResourceDictionary CurrentLanguage
        {
            set
            {
                // Assigning the same dictionary again does nothing, so the merged list is not
                // rearranged.
                if (currentLanguage != value)
                {
                    currentLanguage = value;
                    UpdateLanguage();
                }
            }
            get { return currentLanguage; }
        }

        static void UpdateLanguage()
        {
            //retrieve control resources used by the application
            ResourceDictionary rd = Application.Current.Resources;

            //if the language is already a part of the merged dictionary
            //then remove it to re-add it.
            if (rd.MergedDictionaries.Contains(currentLanguage))
            {
                // Removing and re-adding moves the dictionary to the end of the list. In WPF the
                // last merged dictionary wins key lookups, so its strings override earlier ones.
                rd.MergedDictionaries.Remove(currentLanguage);
                rd.MergedDictionaries.Add(currentLanguage);
            }

            //otherwise just add it in the resource dictionary
            else
            {
                rd.MergedDictionaries.Add(currentLanguage);
            }
        }
    }
}
