using Fenlalio.CommonLibrary.Common;

namespace Fenlalio.CommonLibrary.Entities.Configuration
{
    /// <summary>
    /// A node of the system and the endpoint name of its receiver service.
    /// </summary>
    public class NodeConfiguration
    {
        public static NodeConfigurationRepository Repository { get; } = new NodeConfigurationRepository();

        public string NodeUniqueId { get; set; }
        /// <summary>
        /// The marketplace code a marketplace node serves; blank on the admin node.
        /// </summary>
        public string NodePrefix { get; set; }
        public NodeTypeEnum NodeType { get; set; }
        public string ReceiverServiceEndpointName { get; set; }
    }
}
