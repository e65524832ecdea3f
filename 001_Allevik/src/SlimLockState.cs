/*
 * Names which lock mode is held, stored in one byte.
 */
namespace Allevik
{
  public enum SlimLockState : byte
  {
    None,
    Read,
    UpgradeableRead,
    Write
  }
}
