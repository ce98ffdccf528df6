/*
 * Immutable authorization outcome: approval flag, code, optional expiry and message.
 */
using System;

namespace Downloads
{
  public sealed record AuthorizationResult(bool Aprobado, string AuthorizationCode, DateTime? Vencimiento, string Mensaje);
}
