namespace Fenlalio.CommonLibrary.Common
{
    /// <summary>
    /// Settings of the running node, set by the host at start.
    /// </summary>
    public static class CommonSettings
    {
        public static string ApplicationName { get; set; }
        public static string SystemCompanyCode { get; set; }
        public static string SystemUserCode { get; set; }
        public static string PortalCode { get; set; }
        /// <summary>
        /// Content longer than this many characters is stored in the archive before it is sent.
        /// </summary>
        public static int MaxContentDataSize { get; set; } = 32768;
        public static int MaxServicesMessageSize { get; set; } = 65536;
        public static string UniqueNodeId { get; set; }
        public static string MarketPlaceName { get; set; }
    }
}
