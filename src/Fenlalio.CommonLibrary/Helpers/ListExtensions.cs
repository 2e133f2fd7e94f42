using System.Collections.Generic;

namespace Fenlalio.CommonLibrary.Helpers
{
    public static class ListExtensions
    {
        /// <summary>
        /// Adds the value unless the list already holds it.
        /// </summary>
        public static void AddIfNew<T>(this List<T> list, T value)
        {
            if (!list.Contains(value))
            {
                list.Add(value);
            }
        }
    }
}
