/*
 * Declares an empty base class from which the API controller classes derive.
 */
namespace ValnoVo.Application.Api
{
    public class BaseControllers
    {
    }
}
