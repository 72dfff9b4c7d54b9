/*
 * Holds the key, authkey, service and childService strings passed together as one parameter.
 */
namespace ValnoVo
{
    public class GenerateUserByAuthkeyParameter
    {
        public string key { get; set; }
        public string authkey { get; set; }
        public string service { get; set; }
        public string childService { get; set; }
    }
}
