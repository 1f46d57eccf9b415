/*
 * Holds one language entry from the translation file, with its display name, its code and its
 * key/value pairs.
 */
using System.Collections.Generic;

namespace TeldaBex.Localization
{
    public class Language
    {
        public string Name { get; set; }
        public string Code { get; set; }
        public List<ValuePair> Values { get; set; }
    }
}
