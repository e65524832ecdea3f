/*
 * Names why a connection ended, with None as the zero default.
 */
namespace Allevik
{
  public enum DisconnectReason
  {
    None,
    Shutdown,
    Disabled,
    Reset,
    Superseded,
    Unclaimed,
    Intentional,
    ClientDisconnectingGracefully
  }
}
