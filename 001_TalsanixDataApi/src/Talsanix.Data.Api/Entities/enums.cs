namespace Talsanix.Data.Api.Entities
{
    public enum PmType
    {
        Post,
        Response,
        Header,
        Get,
        Body
    }
}
