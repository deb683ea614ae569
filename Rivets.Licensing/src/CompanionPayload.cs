/*
 * Immutable record of email, company name, role and activation time; LicenseStatus carries it for
 * the CompanionActive state.
 */
namespace Rivets.Licensing;

public sealed record CompanionPayload(
    string Email,
    string CompanyName,
    string Role,
    long ActivatedUnix);
