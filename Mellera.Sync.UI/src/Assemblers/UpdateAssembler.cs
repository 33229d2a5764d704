using System.Collections.Generic;
using System.IO;
using System.Xml;
using Mellera.Sync.UI.Models;

namespace Mellera.Sync.UI.Assemblers
{
    public class UpdateAssembler
    {
        /// <summary>
        /// Reads every Version element into an UpdateManifest. A missing attribute or a malformed
        /// version string throws.
        /// </summary>
        public static UpdateManifest Convert(XmlDocument xmlDocument)
        {
            var versions = new List<UpdateVersion>();

            var versionNodes = xmlDocument.GetElementsByTagName("Version");
            foreach (XmlNode versionNode in versionNodes)
            {
                var version = new System.Version(versionNode.Attributes["version"].Value);
                var from = new System.Version(versionNode.Attributes["from"].Value);
                var to = new System.Version(versionNode.Attributes["to"].Value);

                // ".//Setup" searches below this node, so each version gets its own Setup element.
                var setupNode = versionNode.SelectNodes(".//Setup")[0];
                // Joined as a URL: one "/" between the base and the file name.
                var downloadUri = versionNode.Attributes["downloaduri"].Value.TrimEnd('/') + "/" + setupNode.Attributes["name"].Value;

                versions.Add(new UpdateVersion(version, from, to, downloadUri));
            }

            return new UpdateManifest(versions);
        }
    }
}
