/*
 * Reorders the entries of an object's access-control list (DACL) into the canonical order Windows
 * expects. It works on an SDDL copy of the access section of the security descriptor. The entries
 * are sorted into buckets by inheritance and ACE type, inserted into a new list in bucket order,
 * and written back into the same security object. Owner, group and audit sections are not part of
 * the SDDL that is read or set, so they are left alone.
 */
namespace IXVIVAN.BelviVex.IstaLauncherService.Impl
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.AccessControl;

    internal static class AclUtils
    {
        /// <summary>
        /// Returns at once when the rules are already canonical, so a canonical list is never
        /// rewritten. Otherwise objectSecurity is changed in memory, and the caller must still
        /// persist it to the real object.
        /// </summary>
        internal static void CanonicalizeDacl(NativeObjectSecurity objectSecurity)
        {
            if (objectSecurity == null)
            {
                throw new ArgumentNullException("objectSecurity");
            }

            if (objectSecurity.AreAccessRulesCanonical)
            {
                return;
            }

            // A canonical ACL must have ACES sorted according to the following order:
            //   1. Access-denied on the object
            //   2. Access-denied on a child or property
            //   3. Access-allowed on the object
            //   4. Access-allowed on a child or property
            //   5. All inherited ACEs
            var rawDescriptor = new RawSecurityDescriptor(objectSecurity.GetSecurityDescriptorSddlForm(AccessControlSections.Access));

            List<CommonAce> explicitDenyObjectAces = new List<CommonAce>();
            List<CommonAce> explicitDenyNonObjectAces = new List<CommonAce>();
            List<CommonAce> inheritedAces = new List<CommonAce>();
            List<CommonAce> explicitAllowNonObjectAces = new List<CommonAce>();
            List<CommonAce> explicitAllowObjectAces = new List<CommonAce>();

            // Sort the ACEs
            foreach (var commonAce in rawDescriptor.DiscretionaryAcl.OfType<CommonAce>())
            {
                // Inherited entries share one bucket whatever their type, so they keep their
                // relative order and all land after every explicit entry.
                if ((commonAce.AceFlags & AceFlags.Inherited) == AceFlags.Inherited)
                {
                    inheritedAces.Add(commonAce);
                }
                else
                {
                    // AccessDenied entries fill the first list inserted, AccessDeniedObject the
                    // second, AccessAllowed the third and AccessAllowedObject the fourth. The
                    // insertion sequence below decides the order, not the list names.
                    switch (commonAce.AceType)
                    {
                        case AceType.AccessAllowed:
                            explicitAllowNonObjectAces.Add(commonAce);
                            break;
                        case AceType.AccessDenied:
                            explicitDenyObjectAces.Add(commonAce);
                            break;
                        case AceType.AccessAllowedObject:
                            explicitAllowObjectAces.Add(commonAce);
                            break;
                        case AceType.AccessDeniedObject:
                            explicitDenyNonObjectAces.Add(commonAce);
                            break;
                        default:
                            // Only ACEs above are of interest
                            break;
                    }
                }
            }

            // Insert the ACEs in the right order
            int aceIndex = 0;
            RawAcl newDacl = new RawAcl(rawDescriptor.DiscretionaryAcl.Revision, rawDescriptor.DiscretionaryAcl.Count);
            explicitDenyObjectAces.ForEach(ace => newDacl.InsertAce(aceIndex++, ace));
            explicitDenyNonObjectAces.ForEach(ace => newDacl.InsertAce(aceIndex++, ace));
            explicitAllowNonObjectAces.ForEach(ace => newDacl.InsertAce(aceIndex++, ace));
            explicitAllowObjectAces.ForEach(ace => newDacl.InsertAce(aceIndex++, ace));
            inheritedAces.ForEach(ace => newDacl.InsertAce(aceIndex++, ace));

            // Make sure nothing was forgotten
            if (aceIndex != rawDescriptor.DiscretionaryAcl.Count)
            {
                // Entries that are not CommonAce, and explicit entries of any other ACE type, were
                // never inserted, so the count falls short and the list is not written. Example:
                // five entries, one of them an explicit entry of another type, give aceIndex 4
                // against Count 5.
                throw new InvalidOperationException("The DACL cannot be canonicalized since it would potentially result in a loss of information");
            }

            rawDescriptor.DiscretionaryAcl = newDacl;

            // The SDDL round trip replaces the whole access section with the reordered list.
            objectSecurity.SetSecurityDescriptorSddlForm(rawDescriptor.GetSddlForm(AccessControlSections.Access), AccessControlSections.Access);
        }
    }
}
