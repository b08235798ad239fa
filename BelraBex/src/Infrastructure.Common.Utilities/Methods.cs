using System;

namespace Infrastructure.Common.Utilities
{
    public static class Methods
    {
        /// <summary>The current local date and time (Kind Unspecified, as the database stores it).</summary>
        public static DateTime GetCurrentDate()
        {
            return DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Unspecified);
        }
    }
}
