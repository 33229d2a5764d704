/*
 * Two platform values; Pc is 0, so a default or unset value reads as Pc.
 */
namespace Mellera.Api4.Wrapper.Entities
{
	public enum PlatformType
	{
		Pc = 0,
		Mac
	}
}
