namespace Fenlalio.CommonLibrary.BusinessTransactions
{
    /// <summary>
    /// Details of the process a business transaction runs; a send needs none.
    /// </summary>
    public class ProcessInfo
    {
    }
}
