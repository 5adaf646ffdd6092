/*
 * Defines the service access-right flags and the access rule type that carries them.
 * ServiceAccessRule stores a ServiceRights value as the integer access mask of a plain rule and
 * reads it back by casting. This lets ServiceSecurity and Program handle rights by name while the
 * base classes work with masks.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SetServiceSecurity
{
    /// <summary>
    /// Flags lets values combine with | and makes ToString print a combined value as member names
    /// rather than a single number.
    /// </summary>
    [Flags]
    public enum ServiceRights
    {
        Read = 131213,
        Write = 131074,
        Execute = 131440,
        FullControl = 983551,
        QueryConfiguration = 1,
        ChangeConfiguration = 2,
        QueryStatus = 4,
        EnumerateDependents = 8,
        Start = 16,
        Stop = 32,
        PauseOrContinue = 64,
        Interrogate = 128,
        SendUserDefinedControl = 256,
        Delete = 65536,
        ReadPermission = 131072,
        ChangePermission = 262144,
        TakeOwnership = 524288,
    }

    public sealed class ServiceAccessRule : AccessRule
    {
        /// <summary>
        /// Each public constructor builds an explicit, non-inherited rule with no inheritance or
        /// propagation flags.
        /// </summary>
        public ServiceAccessRule(IdentityReference identity, ServiceRights serviceRights, AccessControlType accessControlType)
            : this(identity, (int)serviceRights, false, InheritanceFlags.None, PropagationFlags.None, accessControlType)
        {
        }

        /// <summary>
        /// The identity string is wrapped in an NTAccount and is not resolved here.
        /// </summary>
        public ServiceAccessRule(string identity, ServiceRights serviceRights, AccessControlType accessControlType)
            : this(new NTAccount(identity), (int)serviceRights, false, InheritanceFlags.None, PropagationFlags.None, accessControlType)
        {
        }

        internal ServiceAccessRule(IdentityReference identity, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType accessControlType)
            : base(identity, accessMask, isInherited, inheritanceFlags, propagationFlags, accessControlType)
        {
        }

        /// <summary>
        /// Bits in the mask that match no member make the printed value include a plain number.
        /// </summary>
        public ServiceRights ServiceRights
        {
            get { return (ServiceRights)base.AccessMask; }
        }
    }
}
