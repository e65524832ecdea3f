namespace Allevik
{
  /// <summary>
  /// Shared access may be held by several users at once; Exclusive access by one.
  /// </summary>
  public enum AccessMode
  {
    Shared,
    Exclusive
  }
}
