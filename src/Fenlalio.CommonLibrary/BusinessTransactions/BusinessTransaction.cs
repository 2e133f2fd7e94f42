using System;

namespace Fenlalio.CommonLibrary.BusinessTransactions
{
    /// <summary>
    /// The context of one business process run: which process, from which application, for whom.
    /// </summary>
    public class BusinessTransaction : IDisposable
    {
        public BusinessTransaction(string processCode, ApplicationInfo applicationInfo, SessionInfo sessionInfo, ProcessInfo processInfo)
        {
            ApplicationInfo = applicationInfo;
            SessionInfo = sessionInfo;
        }

        public ApplicationInfo ApplicationInfo { get; }
        public SessionInfo SessionInfo { get; }

        /// <summary>
        /// The transaction holds no resources; it is disposable so that callers scope it.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
