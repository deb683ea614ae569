/*
 * Wraps a state with optional license or companion data and derives activity and phone figures.
 */
namespace Rivets.Licensing;

public sealed record LicenseStatus(
    LicenseState State,
    LicensePayload? License,
    string Message,
    CompanionPayload? Companion = null)
{
  /// <summary>
  /// &amp;&amp; binds tighter than ||, so Active with a null License yields false.
  /// </summary>
  public bool IsActive => State == LicenseState.Active && License is not null
                             || State == LicenseState.CompanionActive && Companion is not null;

  public int PhonesUsed => License?.Phones.Count ?? 0;
  public int MaxPhones => License?.MaxPhones ?? 5;
}
