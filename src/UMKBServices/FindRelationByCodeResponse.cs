namespace ValnoVo.UMKBServices
{
    public class FindRelationByCodeResponse
    {
        public int Lib { get; set; }
        public int Id { get; set; }
        public UMKBNeedStuff.Alert Alert { get; set; }
    }
}
