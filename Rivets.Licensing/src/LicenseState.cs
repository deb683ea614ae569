/*
 * License check outcomes, from unlicensed through valid to the rejection reasons.
 */
namespace Rivets.Licensing;

public enum LicenseState
{
    Unlicensed = 0,
    Active = 1,
    CompanionActive = 2,
    Expired = 3,
    Revoked = 4,
    WrongMachine = 5,
    Invalid = 6,
}
