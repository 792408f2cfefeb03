/*
 * Lists the five ApiPmType values, numbered by declaration order from Post as 0 to Body as 4.
 */
namespace Talsanix.Data.Api.Entities
{
    public enum ApiPmType
    {
        Post,
        Response,
        Header,
        Get,
        Body
    }
}
