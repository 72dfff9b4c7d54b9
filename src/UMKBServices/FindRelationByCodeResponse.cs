/*
 * Plain mutable data holder carrying two integer values and a nested alert object.
 */
namespace ValnoVo.UMKBServices
{
    public class FindRelationByCodeResponse
    {
        public int Lib { get; set; }
        public int Id { get; set; }
        public GARDELIANeedStuff.Alert Alert { get; set; }
    }
}
