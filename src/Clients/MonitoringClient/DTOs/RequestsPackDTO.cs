/*
 * Holds check-rights payloads for monitoring, one list per check kind, each starting empty.
 */
using System;
using System.Collections.Generic;
using GARDELIANeedStuff;

namespace ValnoVo.Clients.MonitoringClient.DTOs
{
    public class RequestsPackDTO
    {
        public List<Object> CheckRights { get; set; } = new List<Object>();
        public List<Object> CheckRightsUserId { get; set; } = new List<object>();
    }
}
