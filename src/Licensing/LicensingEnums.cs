/*
 * Licence editions, Unlicensed through Trial, and the statuses a licence check can report.
 */
namespace CyteBex.Core.Licensing;

public enum LicenseEdition
{
    Unlicensed,
    Personal,
    Professional,
    Enterprise,
    Trial
}

public enum LicenseStatus
{
    NotActivated,
    Valid,
    Unverified,
    Expired,
    MachineMismatch,
    Invalid,
    Revoked,
    PendingActivation
}
