/*
 * Audit counterpart of ServiceAccessRule: it stores ServiceRights as the access mask of an audit
 * rule with the given success or failure AuditFlags. ServiceSecurity.AuditRuleFactory builds it
 * when the base class reads audit entries.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace SetServiceSecurity
{
    public sealed class ServiceAuditRule : AuditRule
    {
        public ServiceAuditRule(IdentityReference identity, ServiceRights serviceRights, AuditFlags auditFlags)
            : this(identity, (int)serviceRights, false, InheritanceFlags.None, PropagationFlags.None, auditFlags)
        {
        }

        internal ServiceAuditRule(IdentityReference identity, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AuditFlags auditFlags)
            : base(identity, accessMask, isInherited, inheritanceFlags, propagationFlags, auditFlags)
        {            
        }

        public ServiceRights ServiceRights
        {
            get { return (ServiceRights)AccessMask; }
        }
    }
}
