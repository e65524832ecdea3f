namespace Allevik
{
  /// <summary>
  /// Shared access may be held by several users at once; Exclusive access by one. None, the
  /// default, means no lock is held; the other names are the same two modes as the locks call them.
  /// </summary>
  public enum AccessMode
  {
    None,
    Shared,
    Exclusive,
    AlterationOverStability,
    Read = Shared,
    ReadOnly = Shared,
    Stability = Shared,
    Write = Exclusive,
    Alteration = Exclusive
  }
}
