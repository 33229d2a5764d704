/*
 * File markers numbered 0 through 9, with None as 0, declared with the Flags attribute.
 */
using System;

namespace Mellera.Api4.Wrapper.Entities
{
	[Flags()]
    public enum SGFileFlags
    {
		None = 0,
        Folder = 1,
        Shared = 2,
        Locked = 3,
        Image = 4,
        Streamable = 5,
        Video = 6,
        Doc = 7,
        Media = 8,
        StreamableDoc = 9
    }
}
