/*
 * Holds the list of update versions given to its constructor; outside code can read the list but
 * not replace it.
 */
using System.Collections.Generic;

namespace Mellera.Sync.UI.Models
{
    public class UpdateManifest
    {
        public IList<UpdateVersion> UpdateVersions { get; private set; }

        public UpdateManifest(IList<UpdateVersion> updateVersions)
        {
            this.UpdateVersions = updateVersions;
        }
    }
}
