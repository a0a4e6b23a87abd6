/*
 * Numbering mirrors the Win32 TOKEN_INFORMATION_CLASS enumeration, which starts at 1 with
 * TokenUser. A member's integer value can therefore be passed straight to GetTokenInformation to
 * select what is queried.
 */
namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
    internal enum TokenInformationClass
    {
        TokenUser = 1,
        TokenGroups = 2,
        TokenPrivileges = 3,
        TokenOwner = 4,
        TokenPrimaryGroup = 5,
        TokenDefaultDacl = 6,
        TokenSource = 7,
        TokenType = 8,
        TokenImpersonationLevel = 9,
        TokenStatistics = 10,
        TokenRestrictedSids = 11,
        TokenSessionId = 12,
        TokenGroupsAndPrivileges = 13,
        TokenSessionReference = 14,
        TokenSandBoxInert = 15,
        TokenAuditPolicy = 16,
        TokenOrigin = 17,
        /// <summary>
        /// Querying with this value yields one of the TokenElevationType values. Querying
        /// TokenElevation yields only an elevated or not-elevated flag.
        /// </summary>
        TokenElevationType = 18,
        TokenLinkedToken = 19,
        TokenElevation = 20,
        TokenHasRestrictions = 21,
        TokenAccessInformation = 22,
        TokenVirtualizationAllowed = 23,
        TokenVirtualizationEnabled = 24,
        TokenIntegrityLevel = 25,
        TokenUiAccess = 26,
        TokenMandatoryPolicy = 27,
        TokenLogonSid = 28,
        MaxTokenInfoClass = 29
    }
}
