/*
 * Carries the calling application's name and time; requests copy the name.
 */
using System;
using Fenlalio.CommonLibrary.Common;

namespace Fenlalio.CommonLibrary.BusinessTransactions
{
    public class ApplicationInfo
    {
        public DateTime ClientApplicationDateTime { get; set; }
        public ApplicationNamesEnum ClientApplicationName { get; set; }
    }
}
