/*
 * Result of a license load: org match, expiry, success, a user-facing message and any caught
 * exception.
 */
using System;

namespace TelriNia.Xrm.PowerPack
{
    public class PowerPackConfig
    {
        public bool Registered { get; internal set; }

        public bool Expired { get; internal set; }

        public bool Success { get; internal set; }

        public string Message { get; internal set; }

        public Exception Exception { get; internal set; }
    }
}
