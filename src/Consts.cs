namespace ValnoVo
{
    public static class Consts
    {
        public const string Version = "1.0.0";
    }
}

namespace ValnoVo.Model
{
    // Используются только неиспользуемыми DTO из parameters.cs
    public class Alerts { }

    public class BelNameSmall { }
}
