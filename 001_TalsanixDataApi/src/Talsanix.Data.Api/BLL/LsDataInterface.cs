/*
 * Declares a one-method internal contract taking url, apiTab and data strings.
 */
namespace Talsanix.Data.Api.BLL
{
    internal interface LsDataInterface
    {
        string UpdateLserpData(string url, string apiTab, string data);
    }
}
