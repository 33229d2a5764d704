/*
 * Numeric ids for the custom sync metadata fields, and the string codes for the two root types,
 * where the team root is coded COMMON.
 */
namespace Mellera.Sync
{
    internal static class ItemFields
    {
        public const uint CUSTOM_FIELD_ID = 1;
        public const uint CUSTOM_FIELD_RID = 2;
        public const uint CUSTOM_FIELD_PATH = 3;
        public const uint CUSTOM_FIELD_NAME = 4;
        public const uint CUSTOM_FIELD_TIMESTAMP = 5;
        public const uint CUSTOM_FIELD_FILESIZE = 6;
    }

    internal static class RootTypes
    {
        public const string Home = "HOME";
        public const string Team = "COMMON";
    }
}
