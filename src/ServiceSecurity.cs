/*
 * Wraps a Windows service's security descriptor through NativeObjectSecurity with
 * ResourceType.Service. One constructor starts an empty descriptor, and the other reads the chosen
 * sections from a named service. The factory overrides and the three Type properties make the base
 * class create and accept ServiceAccessRule and ServiceAuditRule values with ServiceRights masks;
 * the typed Add, Remove, Set and Reset methods forward to the base. Persist writes back only the
 * sections changed since the object was built or last persisted, then clears the change flags.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SetServiceSecurity
{
    public sealed class ServiceSecurity : NativeObjectSecurity
    {
        /// <summary>
        /// Starts with no owner, group or rules. Program's delete path fills it with access rules
        /// only.
        /// </summary>
        public ServiceSecurity()
            : base(true, ResourceType.Service)
        {
        }

        /// <summary>
        /// Reads just the sections given in includeSections from the named service, with no
        /// exception handler or context.
        /// </summary>
        public ServiceSecurity(string serviceName, AccessControlSections includeSections)
            : base(true, ResourceType.Service, serviceName, includeSections, null, null)
        {
        }

        /// <summary>
        /// The base class calls this, for example during GetAccessRules, so every access rule it
        /// returns is a ServiceAccessRule.
        /// </summary>
        public override AccessRule AccessRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType accessControlType)
        {
            return new ServiceAccessRule(identityReference, accessMask, isInherited, inheritanceFlags, propagationFlags, accessControlType);
        }

        public void AddAccessRule(ServiceAccessRule rule)
        {
            base.AddAccessRule(rule);
        }

        public void AddAuditRule(ServiceAuditRule rule)
        {
            base.AddAuditRule(rule);
        }

        /// <summary>
        /// Same role as AccessRuleFactory, for audit entries.
        /// </summary>
        public override AuditRule AuditRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AuditFlags auditFlags)
        {
            return new ServiceAuditRule(identityReference, accessMask, isInherited, inheritanceFlags, propagationFlags, auditFlags);
        }

        /// <summary>
        /// Builds the set of sections to write from the base change flags. After a single
        /// AddAccessRule only AccessRulesModified is set and the result is Access; adding an audit
        /// rule as well gives Access | Audit.
        /// </summary>
        internal AccessControlSections GetAccessControlSectionsFromChanges()
        {
            AccessControlSections persistSections = AccessControlSections.None;
            if (AccessRulesModified)
            {
                persistSections = AccessControlSections.Access;
            }

            if (AuditRulesModified)
            {
                persistSections |= AccessControlSections.Audit;
            }

            if (OwnerModified)
            {
                persistSections |= AccessControlSections.Owner;
            }

            if (GroupModified)
            {
                persistSections |= AccessControlSections.Group;
            }

            return persistSections;
        }

        internal void Persist(string serviceName)
        {
            // The write lock is held while the flags are read, the descriptor is written and the
            // flags are cleared. finally releases it even if the base Persist throws.
            WriteLock();

            try
            {
                // Ask prvoder's base class what changes caller made

                AccessControlSections persistSections = GetAccessControlSectionsFromChanges();

                if (persistSections == AccessControlSections.None)
                {
                    // If there are no changes to save, return right away.
                    return;
                }                

                // Set base class to persist changes exactly as specified.
                base.Persist(serviceName, persistSections);

                // Lower the base class change flags

                AccessRulesModified = AuditRulesModified = GroupModified = OwnerModified = false;

            }
            finally
            {
                WriteUnlock();
            }
        }        

        public bool RemoveAccessRule(ServiceAccessRule rule)
        {
            return base.RemoveAccessRule(rule);
        }

        public void RemoveAccessRuleAll(ServiceAccessRule rule)
        {
            base.RemoveAccessRuleAll(rule);
        }

        public void RemoveAccessRuleSpecific(ServiceAccessRule rule)
        {
            base.RemoveAccessRuleSpecific(rule);
        }

        public bool RemoveAuditRule(ServiceAuditRule rule)
        {
            return base.RemoveAuditRule(rule);
        }

        public void RemoveAuditRuleAll(ServiceAuditRule rule)
        {
            base.RemoveAuditRuleAll(rule);
        }

        public void RemoveAuditRuleSpecific(ServiceAuditRule rule)
        {
            base.RemoveAuditRuleSpecific(rule);
        }

        public void ResetAccessRule(ServiceAccessRule rule)
        {
            base.ResetAccessRule(rule);
        }

        public void SetAccessRule(ServiceAccessRule rule)
        {
            base.SetAccessRule(rule);
        }

        public void SetAuditRule(ServiceAuditRule rule)
        {
            base.SetAuditRule(rule);
        }

        /// <summary>
        /// Tells the base class which enum names the bits of an access mask.
        /// </summary>
        public override Type AccessRightType
        {
            get { return typeof(ServiceRights); }
        }

        public override Type AccessRuleType
        {
            get { return typeof(ServiceAccessRule); }
        }

        public override Type AuditRuleType
        {
            get { return typeof(ServiceAuditRule); }
        }        
    }
}
