using System;

namespace LandeRen.Foundation.Common.UserMgnt.DTO
{
    /// <summary>
    /// The user on whose behalf a token is given. Two details with the same values are equal.
    /// </summary>
    public record SOLRAZOUserAuthDetails
    {
        public String tenantId { get; set; }

        public String username { get; set; }
    }
}
