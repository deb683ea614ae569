/*
 * Exception carrying a Code string, fixed at construction, beside its message.
 */
using System;

namespace Rivets.Licensing;

public sealed class LicenseException : Exception
{
  public LicenseException(string code, string message) : base(message) => Code = code;
  public string Code { get; }
}
