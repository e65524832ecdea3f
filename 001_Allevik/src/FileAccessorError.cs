namespace Allevik
{
  /// <summary>
  /// None is the default value and means the access succeeded.
  /// </summary>
  public enum FileAccessorError
  {
    None,
    Unknown,
    ExpectedEncrypted,
    ExpectedUnencrypted,
    EncryptionPasswordIncorrect
  }
}
