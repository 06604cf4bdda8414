/*
 * Adds a case-insensitive string equality test, used when matching command-line switch names.
 */
using System;

namespace Belveza.Runtime.Wrappers.ExchangeWS.ExportImport.Import
{
    public static class Extensions
    {
        public static bool equalsIgnoreCase(this String strin, String comp)
        {
            return String.Compare(strin, comp, true) == 0;
        }
    }

}
