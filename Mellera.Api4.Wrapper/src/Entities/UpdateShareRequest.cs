namespace Mellera.Api4.Wrapper.Entities
{
    public class UpdateShareRequest : ShareRequest
    {
    }
}
