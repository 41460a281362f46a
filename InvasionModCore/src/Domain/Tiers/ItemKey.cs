using System;
using System.Text;

namespace InvasionMod.Core.Domain.Tiers
{
    /// <summary>
    /// One comparable key for an item, whether it is named by its localization key ("$item_iron_scrap")
    /// or by its prefab ("IronScrap"): lower case, letters and digits only, "$item_" dropped.
    /// </summary>
    public sealed class ItemKey
    {
        private const string ItemPrefix = "$item_";

        /// <summary>Never null: empty for an empty or null name.</summary>
        public string Normalize(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            int start = name.StartsWith(ItemPrefix, StringComparison.OrdinalIgnoreCase) ? ItemPrefix.Length : 0;
            StringBuilder key = new StringBuilder(name.Length - start);
            for (int i = start; i < name.Length; i++)
            {
                if (char.IsLetterOrDigit(name[i]))
                {
                    key.Append(char.ToLowerInvariant(name[i]));
                }
            }

            return key.ToString();
        }
    }
}
