/*
 * Reads and writes one file, optionally through passphrase-based Rijndael encryption, and treats
 * its open FileStream as the lock. GetReadStreamAsync and GetWriteStreamAsync each release any
 * previous stream, open the file and, when a passphrase is set, hand the stream to
 * ApplyEncryptionSettings, which parses or writes the parameter header and returns a CryptoStream.
 * The returned stream stays owned by this instance, and the next ReleaseLock, AcquireLock or
 * Get*StreamAsync call disposes it. The first byte selects the format: E for a fixed-parameter
 * format that is only read, S for the stored-parameter format that every encrypted write produces,
 * anything else for plain content.
 */
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Security;

namespace Allevik.Platform {
    public class FileAccessor : FileAccessorBase {
        /// <summary>
        /// A file starting with this or STRONG_ENCRYPTION_HEADER is treated as encrypted; any other
        /// first byte means plain content.
        /// </summary>
        private const string WEAK_ENCRYPTION_HEADER = "E";
        /// <summary>
        /// Its ASCII bytes are the known plaintext that the first decrypted bytes of an E file must
        /// equal.
        /// </summary>
        private const string WEAK_ENCRYPTION_CHECKBYTES = "CHECKSUM";
        private const string STRONG_ENCRYPTION_HEADER = "S";
        private static readonly byte[] WEAK_ENCRYPTION_SALT = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        private const int STRONG_ENCRYPTION_SALT_SIZE = 16;
        private const int STRONG_ENCRYPTION_HASH_ROUNDS = 100;
        /// <summary>
        /// Sizes are in bits: the key is 32 bytes and the IV 16 bytes.
        /// </summary>
        private const int STRONG_ENCRYPTION_KEY_SIZE = 256;
        private const int STRONG_ENCRYPTION_BLOCK_SIZE = 128;
        private const int STRONG_ENCRYPTION_CHECKBYTES_SIZE = 16;
        private static readonly EndianBitConverter STRONG_ENCRYPTION_ENDIAN_BIT_CONVERTER = new LittleEndianBitConverter();

        /// <summary>
        /// Null means plain file access; when set, reads require an encrypted file and writes
        /// always produce one.
        /// </summary>
        private SecureString EncryptionPassphrase;
        /// <summary>
        /// Non-null exactly while a stream is open, which is what IsLockAcquired reports.
        /// </summary>
        private FileStream FileStream;
        private CryptoStream CryptoStream;
        private string Path;

        public FileAccessor(string path, SecureString encryptionPassphrase = null)
            : base() {
            EncryptionPassphrase = encryptionPassphrase;
            Path = path;
        }
        public override bool IsLockAcquired { get { return FileStream != null; } }
        public bool IsCryptographyEnabled { get { return EncryptionPassphrase != null; } }

        /// <summary>
        /// Others may still read but not write; OpenOrCreate creates a missing file empty instead
        /// of failing.
        /// </summary>
        public override void AcquireLock() {
            ReleaseLock();
            try {
                FileStream = new FileStream(Path, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read);
            } catch (Exception e) {
                ReleaseLock();
                throw new Exception("An error occurred while acquiring a lock", e);
            }
        }
        /// <summary>
        /// Upper bound accepted for stored hash rounds on read, and the count stored by every new
        /// write.
        /// </summary>
        private static int StrongEncryptionHashRounds { get { return 32768; } }
        /// <summary>
        /// Direction comes from originalStream.CanWrite: a writable stream gets the header written
        /// and an encryptor, a read-only one gets the header parsed and a decryptor. After the
        /// first byte, the S layout is key size, block size, salt length, salt, hash rounds, check
        /// length and check bytes, then the encrypted check bytes, then the payload.
        /// </summary>
        private async Task<Stream> ApplyEncryptionSettings(Stream originalStream, bool useStrongEncryption) {
            var keySize = STRONG_ENCRYPTION_KEY_SIZE;
            var blockSize = STRONG_ENCRYPTION_BLOCK_SIZE;
            EndianBinaryReader strongEndianReader = null;
            EndianBinaryWriter strongEndianWriter = null;
            // Only the reader or the writer is created, matching the direction.
            if (!originalStream.CanWrite) {
                strongEndianReader = new EndianBinaryReader(STRONG_ENCRYPTION_ENDIAN_BIT_CONVERTER, originalStream);
            } else {
                strongEndianWriter = new EndianBinaryWriter(STRONG_ENCRYPTION_ENDIAN_BIT_CONVERTER, originalStream);
            }
            // The E format stores no sizes and uses the constants above.
            if (useStrongEncryption) {
                if (!originalStream.CanWrite) {
                    keySize = await strongEndianReader.ReadInt32Async().ConfigureAwait(false);
                    blockSize = await strongEndianReader.ReadInt32Async().ConfigureAwait(false);
                } else {
                    keySize = STRONG_ENCRYPTION_KEY_SIZE;
                    blockSize = STRONG_ENCRYPTION_BLOCK_SIZE;
                    await strongEndianWriter.WriteAsync(keySize).ConfigureAwait(false);
                    await strongEndianWriter.WriteAsync(blockSize).ConfigureAwait(false);
                }
            }
            var algorithm = Rijndael.Create();
            algorithm.KeySize = keySize;
            algorithm.BlockSize = blockSize;
            algorithm.Padding = PaddingMode.PKCS7;
            Rfc2898DeriveBytes pdb = null;
            try {
                // E files derive the key from the passphrase with a constant salt and the default
                // iteration count, so nothing is read here.
                if (!useStrongEncryption) {
                    pdb = new Rfc2898DeriveBytes(EncryptionPassphrase.ConvertToUnsecureString(), WEAK_ENCRYPTION_SALT);
                } else if (!originalStream.CanWrite) {
                    var saltBytesLength = await strongEndianReader.ReadInt32Async().ConfigureAwait(false);
                    // Checked against the bytes left in the file so a corrupt length cannot
                    // allocate a huge buffer; at position 20 in a 100-byte file, lengths above 80
                    // are rejected.
                    if (saltBytesLength <= 0 || saltBytesLength > originalStream.Length - originalStream.Position) {
                        throw new Exception("Invalid encryption salt length");
                    }
                    var salt = new byte[saltBytesLength];
                    await originalStream.ReadExactlyAsync(salt, 0, salt.Length).ConfigureAwait(false);
                    var hashRounds = await strongEndianReader.ReadInt32Async().ConfigureAwait(false);
                    // Caps the key-derivation cost a file can demand.
                    if (hashRounds <= 0 || hashRounds > StrongEncryptionHashRounds) {
                        throw new Exception("Invalid encryption hash rounds");
                    }
                    pdb = new Rfc2898DeriveBytes(EncryptionPassphrase.ConvertToUnsecureString(), salt, hashRounds);
                } else {
                    // Writes get a fresh random 16-byte salt from Rfc2898DeriveBytes, stored so a
                    // reader can derive the same key.
                    pdb = new Rfc2898DeriveBytes(EncryptionPassphrase.ConvertToUnsecureString(), STRONG_ENCRYPTION_SALT_SIZE, StrongEncryptionHashRounds);
                    await strongEndianWriter.WriteAsync(STRONG_ENCRYPTION_SALT_SIZE).ConfigureAwait(false);
                    var sa = pdb.Salt;
                    await originalStream.WriteAsync(sa, 0, sa.Length).ConfigureAwait(false);
                    await strongEndianWriter.WriteAsync(StrongEncryptionHashRounds).ConfigureAwait(false);
                }
                // Key and IV come from one derivation stream in this order, so the IV is the next
                // bytes after the key; with 256 and 128 that is 32 then 16 bytes. Reader and
                // writer must keep this order.
                algorithm.Key = pdb.GetBytes(algorithm.KeySize / 8);
                algorithm.IV = pdb.GetBytes(algorithm.BlockSize / 8);
            } finally {
                if (pdb != null) {
                    pdb.Dispose();
                }
            }
            // Nothing passes through the CryptoStream until the check step below, so the plain
            // header bytes written next still land directly after the salt fields.
            CryptoStream = new CryptoStream(originalStream, originalStream.CanWrite ? algorithm.CreateEncryptor() : algorithm.CreateDecryptor(), originalStream.CanWrite ? CryptoStreamMode.Write : CryptoStreamMode.Read);
            byte[] checkBytes;
            // The check bytes are a known value the first decrypted bytes must reproduce: a
            // constant string for E files, random bytes stored in clear for S files.
            if (!useStrongEncryption) {
                checkBytes = Encoding.ASCII.GetBytes(WEAK_ENCRYPTION_CHECKBYTES);
            } else if (!originalStream.CanWrite) {
                var checkBytesLength = strongEndianReader.ReadInt32();
                if (checkBytesLength <= 0 || checkBytesLength > originalStream.Length - originalStream.Position) {
                    throw new Exception("Invalid encryption check bytes length");
                }
                checkBytes = new byte[checkBytesLength];
                await originalStream.ReadExactlyAsync(checkBytes, 0, checkBytesLength).ConfigureAwait(false);
            } else {
                checkBytes = new byte[STRONG_ENCRYPTION_CHECKBYTES_SIZE];
                using (var rng = new RNGCryptoServiceProvider()) {
                    rng.GetBytes(checkBytes);
                }
                await strongEndianWriter.WriteAsync(checkBytes.Length).ConfigureAwait(false);
                await originalStream.WriteAsync(checkBytes, 0, checkBytes.Length).ConfigureAwait(false);
            }
            // Writing sends the check bytes through the encryptor ahead of the caller's data;
            // reading decrypts as many bytes, and a mismatch means the passphrase gave a different
            // key.
            if (originalStream.CanWrite) {
                await CryptoStream.WriteAsync(checkBytes, 0, checkBytes.Length).ConfigureAwait(false);
            } else {
                var checkBytes2 = new byte[checkBytes.Length];
                await CryptoStream.ReadExactlyAsync(checkBytes2, 0, checkBytes2.Length).ConfigureAwait(false);
                if (!checkBytes2.SequenceEqual(checkBytes)) {
                    throw new FileAccessorException(FileAccessorError.IncorrectPassphrase);
                }
            }
            return CryptoStream;
        }
        /// <summary>
        /// Releasing first keeps at most one open stream per instance.
        /// </summary>
        public override async Task<Stream> GetReadStreamAsync() {
            ReleaseLock();
            try {
                FileStream = new FileStream(Path, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read);
                var encryptionHeaderBytes = new byte[1];
                // On an empty file nothing is read and the buffer stays zero, matching neither
                // marker, so the file is handled as plain.
                await FileStream.ReadAsync(encryptionHeaderBytes, 0, 1).ConfigureAwait(false);
                var encryptionHeader = Encoding.ASCII.GetString(encryptionHeaderBytes);
                var encryptionMode = 0;
                if (encryptionHeader == WEAK_ENCRYPTION_HEADER) {
                    encryptionMode = 1;
                } else if (encryptionHeader == STRONG_ENCRYPTION_HEADER) {
                    encryptionMode = 2;
                }
                // Plain content has no marker, so rewind to return the file from its first byte.
                if (encryptionMode == 0) {
                    FileStream.Seek(0, SeekOrigin.Begin);
                }
                // A passphrase requires an encrypted file and an encrypted file requires a
                // passphrase; either mismatch throws a FileAccessorException.
                if (IsCryptographyEnabled) {
                    if (encryptionMode == 0) {
                        throw new FileAccessorException(FileAccessorError.NotEncrypted);
                    }
                    return await ApplyEncryptionSettings(FileStream, encryptionMode == 2).ConfigureAwait(false);
                } else if (encryptionMode > 0) {
                    throw new FileAccessorException(FileAccessorError.Encrypted);
                }
                return FileStream;
            } catch (Exception e) {
                ReleaseLock();
                throw new Exception("An error occurred while getting a read stream", e);
            }
        }
        public override async Task<Stream> GetWriteStreamAsync() {
            ReleaseLock();
            try {
                // Splits the backslash path so each parent directory can be created;
                // \\server\share\dir\f.txt becomes \\server\share, dir, f.txt.
                var path = Path.Split('\\').ToList();
                // For UNC paths the two empty leading pieces are dropped and server and share are
                // merged into the root; at least one piece must follow the share.
                if (Path.StartsWith("\\\\")) {
                    if (path.Count <= 4) {
                        throw new Exception("Invalid UNC path");
                    }
                    path.RemoveAt(0);
                    path.RemoveAt(0);
                    path[0] = "\\\\" + path[0] + "\\" + path[1];
                    path.RemoveAt(1);
                } else if (path[0].EndsWith(":")) {
                    if (path.Count <= 1) {
                        throw new Exception("Invalid local path");
                    }
                    path[0] = path[0] + "\\";
                } else if (!System.IO.Path.IsPathRooted(Path)) {
                    throw new Exception("Invalid path type");
                }
                // Starting at 2 creates each directory below the root and stops before the file
                // name: for C:\, a, b, f.txt it creates C:\a, then C:\a\b.
                for (int i = 2; i < path.Count; i++) {
                    try {
                        var directoryInfo = new DirectoryInfo(System.IO.Path.Combine(path.Take(i).ToArray()));
                        if (!directoryInfo.Exists) {
                            directoryInfo.Create();
                        }
                    } catch (UnauthorizedAccessException) {
                    }
                }
                var retries = 0;
                Exception lastException;
                // Up to 10 attempts with 250 ms between them, nine waits or about 2.25 seconds,
                // for a file still held elsewhere; Create truncates existing content.
                while (true) {
                    try {
                        FileStream = new FileStream(Path, FileMode.Create, FileAccess.Write, FileShare.Delete);
                        break;
                    } catch (Exception e) {
                        lastException = e;
                        if (++retries >= 10) {
                            throw new Exception("Failed to acquire write stream", e);
                        } else {
                            await Task.Delay(250).ConfigureAwait(false);
                        }
                    }
                }
                // Encrypted writes always use the S format, so a file read in E format is written
                // back in S format.
                if (IsCryptographyEnabled) {
                    await FileStream.WriteAsync(Encoding.ASCII.GetBytes(STRONG_ENCRYPTION_HEADER), 0, 1).ConfigureAwait(false);
                    return await ApplyEncryptionSettings(FileStream, true).ConfigureAwait(false);
                }
                return FileStream;
            } catch (Exception e) {
                ReleaseLock();
                throw new Exception("An error occurred while getting a write stream", e);
            }
        }
        /// <summary>
        /// Does nothing when no stream is open, which lets every method call it first.
        /// </summary>
        public override void ReleaseLock() {
            if (FileStream != null) {
                // A writing CryptoStream is disposed so its final padded block reaches the file
                // before closing; a reading one is only dropped, and the FileStream disposal below
                // closes the file.
                if (CryptoStream != null) {
                    if (CryptoStream.CanWrite) {
                        CryptoStream.Dispose();
                    }
                    CryptoStream = null;
                }
                FileStream.Dispose();
                FileStream = null;
            }
        }
    }
}
