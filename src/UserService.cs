using System;

namespace ValnoVo
{
    /// <summary>
    /// Plain holder for one user_services row. Its public fields have no checks, so callers must
    /// keep the limits and flags consistent.
    /// </summary>
    public class UserService
    {

        /// <summary>
        /// user_services.service_id -(many to many)-> service.id
        /// </summary>
        public int service_id;

        /// <summary>
        /// user_services.rate_limit (double)
        /// </summary>
        public double rate_limit;

        /// <summary>
        /// user_services.minute_limit
        /// </summary>
        public uint minute_limit;

        /// <summary>
        /// user_services.day_limit
        /// </summary>
        public uint day_limit;

        /// <summary>
        /// user_services.total_limit
        /// </summary>
        public uint total_limit;

        /// <summary>
        /// user_services.date_stop
        /// </summary>
        public DateTime date_stop;

        /// <summary>
        /// This field names no user_services column. It is a uint like total_limit, so the two
        /// compare without sign conversion.
        /// </summary>
        public uint total_request;

        /// <summary>
        /// user_services.isActive
        /// </summary>
        public bool isActive;

        /// <summary>
        /// user_services.isLocked
        /// </summary>
        public bool isLocked;

    }
}
