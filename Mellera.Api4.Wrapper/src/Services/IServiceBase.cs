/*
 * Base contract that the other service interfaces extend, adding one Abort method.
 */
namespace Mellera.Api4.Wrapper.Services
{
    public interface IServiceBase
    {
        void Abort();
    }
}
