/*
 * A List<string> holding a copy of the given values, such as company codes.
 */
using System.Collections.Generic;

namespace Fenlalio.CommonLibrary.Collections
{
    public class StringListDataRecord : List<string>
    {
        public StringListDataRecord(List<string> values) : base(values)
        {
        }
    }
}
