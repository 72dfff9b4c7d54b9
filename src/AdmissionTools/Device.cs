/*
 * Two plain property bags: one describes a client device, the other holds default service limits,
 * whose null members become 0 when LoadControllers.Load builds a user's service.
 */
namespace ValnoVo.AdmissionTools
{
    public class Device
    {
        public string device_id { get; set; }
        public string device_model { get; set; }
        public string browser { get; set; }
        public string ip_address { get; set; }
    }
}

namespace ValnoVo.AdmissionTools.ApplicationsValues
{
    /// <summary>
    /// Лимиты сервиса по умолчанию
    /// </summary>
    public class ValuesLimits
    {
        public double? rate_limit { get; set; }
        public uint? minute_limit { get; set; }
        public uint? day_limit { get; set; }
        public uint? total_limit { get; set; }
    }
}
