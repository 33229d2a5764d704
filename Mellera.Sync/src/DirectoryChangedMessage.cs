/*
 * Holds the payloads exchanged with the sync hub: a directory change pushed by the server, a
 * client reference, and a sync-complete record. It also holds a helper that turns a change's Root
 * string into a team flag.
 */
using System;

namespace Mellera.Sync
{
    class DirectoryChangedMessage
    {
        public Guid SpaceId { get; set; }

        public Guid UserId { get; set; }

        public Guid[] Folders { get; set; }

        public string Root { get; set; }
    }

    class Client
    {
        public string ClientId { get; set; }

        public string SpaceId { get; set; }
    }

    class SyncCompleteMessage
    {
        public Client Client { get; set; }

        public string UserId { get; set; }

        public string Root { get; set; }

     
    }

    static class DirectoryChangedMessageExtension
    {
        /// <summary>
        /// Returns false for "HOME" and true for "COMMON". Any other value, including null, throws
        /// ArgumentException, so callers must catch it.
        /// </summary>
        internal static bool IsTeam(this DirectoryChangedMessage directoryChangedMessage)
        {
            switch (directoryChangedMessage.Root)
            {
                case "HOME":
                    return false;
                case "COMMON":
                    return true;
                default:
                    throw new ArgumentException();
            }
        }

    }
}
