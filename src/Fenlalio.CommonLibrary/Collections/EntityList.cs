/*
 * A plain List<T>; the second constructor copies the given entities in.
 */
using System.Collections.Generic;

namespace Fenlalio.CommonLibrary.Collections
{
    public class EntityList<T> : List<T>
    {
        public EntityList()
        {
        }

        public EntityList(IEnumerable<T> entities) : base(entities)
        {
        }
    }
}
