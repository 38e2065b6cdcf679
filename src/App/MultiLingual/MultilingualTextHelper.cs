using System;
using System.Collections.Generic;
using System.Linq;
using Siemens.Engineering;

namespace App.MultiLingual
{
    internal static class MultilingualTextHelper
    {
        /// <summary>
        /// Climbs parents from near to the first Project and pairs each active language with its
        /// culture name; returns null when none is reached within 30 steps or any access throws.
        /// </summary>
        internal static List<KeyValuePair<Language, string>>? GetActiveLanguages(IEngineeringObject? near)
        {
            try
            {
                IEngineeringObject? node = near;
                // The 30-step cap ends the walk even on a cyclic or very deep parent chain.
                for (var i = 0; i < 30 && node != null; i++, node = node.Parent)
                {
                    if (node is Project proj)
                    {
                        return proj.LanguageSettings.ActiveLanguages.Select(l => new KeyValuePair<Language, string>(l, l.Culture.Name)).ToList();
                    }
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Yields pairs keyed by culture name whose value holds the item text and the item itself;
        /// nothing runs until the result is iterated.
        /// </summary>
        internal static IEnumerable<KeyValuePair<string, KeyValuePair<string, MultilingualTextItem>>> CreateTextEnumerable(MultilingualText mlt, IList<KeyValuePair<Language, string>>? languages)
        {
            // A non-empty list fixes the output order and skips languages lacking an item; a null
            // or empty list yields every item.
            if (languages != null && languages.Count > 0)
            {
                MultilingualTextItemComposition items = mlt.Items;
                foreach (KeyValuePair<Language, string> pair in languages)
                {
                    MultilingualTextItem item = items.Find(pair.Key);
                    if (item != null)
                        yield return new KeyValuePair<string, KeyValuePair<string, MultilingualTextItem>>(pair.Value, new KeyValuePair<string, MultilingualTextItem>(item.Text, item));
                }
            }
            else
            {
                foreach (MultilingualTextItem item in mlt.Items)
                {
                    // Here the key comes from the item's own language.
                    yield return new KeyValuePair<string, KeyValuePair<string, MultilingualTextItem>>(item.Language.Culture.Name, new KeyValuePair<string, MultilingualTextItem>(item.Text, item));
                }
            }
        }
    }
}
