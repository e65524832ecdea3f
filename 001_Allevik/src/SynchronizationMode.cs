namespace Allevik
{
  /// <summary>
  /// None is the default; Send waits for the context to run the callback, while Post queues it and
  /// returns. The other names are the same modes under the names callers use.
  /// </summary>
  public enum SynchronizationMode
  {
    None,
    SendToContext,
    PostToContext,
    Send = SendToContext,
    Normal = SendToContext,
    Synchronous = SendToContext,
    SynchronizeReadWrite = SendToContext,
    Post = PostToContext
  }
}
