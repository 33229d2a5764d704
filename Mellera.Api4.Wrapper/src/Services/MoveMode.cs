/*
 * Three move modes; None is the enum's default zero value.
 */
namespace Mellera.Api4.Wrapper.Services
{
    public enum MoveMode
    {
        None,
        Overwrite,
        KeepBoth
    }
}
