namespace ValnoVo.Model
{
    // Используются только неиспользуемыми DTO из parameters.cs
    public class Alerts { }

    public class BelNameSmall { }
}
