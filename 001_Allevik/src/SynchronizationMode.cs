namespace Allevik
{
  /// <summary>
  /// None is the default; Send waits for the context to run the callback, while Post queues it and
  /// returns.
  /// </summary>
  public enum SynchronizationMode
  {
    None,
    SendToContext,
    PostToContext
  }
}
