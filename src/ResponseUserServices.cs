using System.Collections.Generic;
using GARDELIANeedStuff;


namespace ValnoVo
{
        /// <summary>
        /// result stays null when the authkey is refused.
        /// </summary>
        public class ResponseUserServices
        {
            public Alert alert { get; set; }

            /// <summary>
            /// hasil query berupa service fitur berbayar
            /// </summary>
            public List<UserService> result { get; set; }
        }
}
