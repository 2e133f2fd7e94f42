/*
 * Loads the node list by deserializing NodeConfiguration.xml from the folder of the assembly that
 * holds NodeConfiguration. Each GetAll call reads the file again, and a missing file makes
 * File.OpenRead throw.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Fenlalio.CommonLibrary.Entities.Configuration
{
    /// <summary>
    /// Reads the nodes from NodeConfiguration.xml beside the assembly.
    /// </summary>
    public class NodeConfigurationRepository
    {
        public IEnumerable<NodeConfiguration> GetAll()
        {
            var path = Path.Combine(Path.GetDirectoryName(typeof(NodeConfiguration).Assembly.Location), "NodeConfiguration.xml");
            // The root name must be given because XmlSerializer would otherwise expect
            // ArrayOfNodeConfiguration as the root of a List<NodeConfiguration>.
            var serializer = new XmlSerializer(typeof(List<NodeConfiguration>), new XmlRootAttribute("NodeConfigurations"));
            using (var reader = File.OpenRead(path))
            {
                return (List<NodeConfiguration>)serializer.Deserialize(reader);
            }
        }
    }
}
