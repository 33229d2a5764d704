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

                // "//Setup" searches from the document root, not from this node, so every version
                // receives the first Setup element in the document.
                var setupNode = versionNode.SelectNodes("//Setup")[0];
                // Path.Combine joins with a backslash, so a URI base without a trailing "/" gets
                // "\" before the file name.
                var downloadUri = Path.Combine(versionNode.Attributes["downloaduri"].Value, setupNode.Attributes["name"].Value);

                versions.Add(new UpdateVersion(version, from, to, downloadUri));
            }

            return new UpdateManifest(versions);
        }
    }
}
