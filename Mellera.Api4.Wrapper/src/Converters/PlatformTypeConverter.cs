/*
 * Binds the shared JsonEnumConverter to PlatformType without adding members.
 */
using Mellera.Api4.Wrapper.Entities;

namespace Mellera.Api4.Wrapper.Converters
{
	public class PlatformTypeConverter : JsonEnumConverter<PlatformType> { } 
}
