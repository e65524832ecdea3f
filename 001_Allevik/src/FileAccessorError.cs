namespace Allevik
{
  /// <summary>
  /// None is the default value and means the access succeeded. The platform and the desktop
  /// program name the same cases otherwise; each of their names stands beside its case.
  /// </summary>
  public enum FileAccessorError
  {
    None,
    Unknown,
    ExpectedEncrypted,
    ExpectedUnencrypted,
    EncryptionPasswordIncorrect,
    Success = None,
    NotEncrypted = ExpectedEncrypted,
    NoValidationFailureButExpectedEncryption = ExpectedEncrypted,
    Encrypted = ExpectedUnencrypted,
    FatalValidationFailure = ExpectedUnencrypted,
    IncorrectPassphrase = EncryptionPasswordIncorrect,
    NonfatalValidationFailure = EncryptionPasswordIncorrect
  }
}
