/*
 * Encrypts byte arrays, strings, JSON, proto-serialized objects and blittable structs with a
 * password-derived 16-byte key, and stores them in files or file handles. Every AES payload runs
 * Encrypt, which prefixes a fresh random 16-byte salt, or Decrypt, which strips it; both end in
 * CryptStream, a byte-by-byte counter-mode transform built on AES-ECB, so ciphertext is always 16
 * bytes longer than plaintext. A payload must be read back by the loader of the same format: proto
 * objects, plain JSON text, compressed JSON, raw struct bytes or compressed raw bytes. A separate
 * set of static helpers applies Blowfish in place to whole 8-byte blocks, with no salt.
 */
namespace App.Telemetry
{
    using Newtonsoft.Json;
    using Simias.Encryption;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    /// Holds one key per instance. Every AES operation returns null or false until a call to
    /// SetPassword has succeeded.
    /// </summary>
    public class SecureStorage
    {
        /// <summary>
        /// Length of the random prefix on every ciphertext. CryptStream requires it to equal the
        /// AES block size of 16 bytes, because the salt becomes the starting counter block.
        /// </summary>
        public const int SaltSize = 16;
        /// <summary>
        /// Checked first by Encrypt and Decrypt, so an instance whose password was rejected never
        /// transforms data.
        /// </summary>
        private bool isPasswordSet;
        /// <summary>
        /// The password's characters as bytes, zero-padded to 16. A 16-byte key makes AesManaged
        /// use AES-128.
        /// </summary>
        private byte[] key = new byte[16];

        /// <summary>
        /// With isEncoded, subtracts 2 from each ASCII byte before use, so "CD" becomes "AB". The
        /// result of SetPassword is ignored, so an invalid password leaves IsPasswordSet false
        /// rather than throwing.
        /// </summary>
        public SecureStorage(string password, bool isEncoded)
        {
            if (isEncoded)
            {
                byte[] bytes = Encoding.ASCII.GetBytes(password);
                for (int i = 0; i < bytes.Length; i++)
                {
                    bytes[i] = (byte) (bytes[i] - 2);
                }
                this.SetPassword(Encoding.ASCII.GetString(bytes));
                return;
            }
            this.SetPassword(password);
        }

        public bool IsPasswordSet()
        {
            return this.isPasswordSet;
        }

        public bool SetPassword(string password)
        {
            // Accepts 1 to 16 characters; a longer password is rejected rather than truncated. It
            // returns false when StringHelper.A holds for the password.
            if (((password == null) || StringHelper.A(password)) || (password.Length > 0x10))
            {
                Log.h("Invalid password");
                return false;
            }
            // Clears the old key first, so a shorter new password does not keep trailing bytes of
            // a previous one.
            for (int index = 0; index < 0x10; index++)
            {
                this.key[index] = 0;
            }
            for (int i = 0; i < password.Length; i++)
            {
                // Convert.ToByte(char) throws OverflowException for characters above 255. This is
                // not caught here, so the key could be left partly written while isPasswordSet
                // keeps its old value.
                this.key[i] = Convert.ToByte(password[i]);
            }
            this.isPasswordSet = true;
            return true;
        }

        /// <summary>
        /// Returns salt followed by ciphertext. For example, 100 input bytes give 116 output bytes.
        /// Null, empty, no password or any exception gives null.
        /// </summary>
        public byte[] Encrypt(byte[] data)
        {
            if (!this.isPasswordSet)
            {
                Log.R(null);
                return null;
            }
            if (data == null)
            {
                Log.K(null);
                return null;
            }
            if (data.Length == 0)
            {
                Log.n(null);
                return null;
            }
            try
            {
                byte[] salt = new byte[SaltSize];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                {
                    // A new salt per call makes the keystream differ each time, even for identical
                    // data and key.
                    rng.GetBytes(salt);
                }
                byte[] encrypted = this.EncryptWithSalt(data, salt);
                byte[] dst = new byte[SaltSize + encrypted.Length];
                Buffer.BlockCopy(salt, 0, dst, 0, salt.Length);
                Buffer.BlockCopy(encrypted, 0, dst, SaltSize, encrypted.Length);
                return dst;
            }
            catch (Exception exception)
            {
                Log.A(exception, null);
                return null;
            }
        }

        /// <summary>
        /// Expects the layout Encrypt produces: the first 16 bytes are the salt, the rest is
        /// ciphertext of the same length as the plaintext.
        /// </summary>
        public byte[] Decrypt(byte[] data)
        {
            if (!this.isPasswordSet)
            {
                Log.R(null);
                return null;
            }
            if (data == null)
            {
                Log.K(null);
                return null;
            }
            if (data.Length == 0)
            {
                Log.n(null);
                return null;
            }
            try
            {
                byte[] salt = new byte[SaltSize];
                Buffer.BlockCopy(data, 0, salt, 0, salt.Length);
                // Input shorter than 16 bytes makes this size negative and throws, which the catch
                // turns into null. Exactly 16 bytes yields an empty plaintext array.
                byte[] src = new byte[data.Length - SaltSize];
                Buffer.BlockCopy(data, SaltSize, src, 0, src.Length);
                return this.DecryptWithSalt(src, salt);
            }
            catch (Exception exception)
            {
                Log.A(exception, null);
                return null;
            }
        }

        /// <summary>
        /// Converts the text to UTF-8 through JsonStore, then adds the salt prefix through Encrypt.
        /// </summary>
        public byte[] EncryptString(string text) => 
            this.Encrypt(JsonStore.StringToUtf8Bytes(text, true));

        /// <summary>
        /// Inverse of EncryptString. A null from Decrypt is returned as null without being
        /// converted.
        /// </summary>
        public string DecryptToString(byte[] data)
        {
            byte[] plain = this.Decrypt(data);
            if (plain == null)
            {
                return null;
            }
            return JsonStore.Utf8BytesToString(plain, true);
        }

        /// <summary>
        /// Encrypts the UTF-8 text and Base64-encodes the result. With encode set,
        /// CipherHelper.MakeUrlSafe rewrites the Base64, so DecryptFromBase64 must then be called
        /// with encoded set as well.
        /// </summary>
        public string EncryptToBase64(string text, bool encode)
        {
            byte[] encrypted = this.Encrypt(JsonStore.StringToUtf8Bytes(text, true));
            if (encrypted == null)
            {
                return null;
            }
            string base64 = null;
            try
            {
                base64 = Convert.ToBase64String(encrypted);
            }
            catch (Exception exception)
            {
                Log.A(exception, null);
            }
            if (base64 == null)
            {
                Log.h("Could not convert data to base64.");
                return null;
            }
            if (!encode)
            {
                return base64;
            }
            return CipherHelper.MakeUrlSafe(base64);
        }

        /// <summary>
        /// Malformed Base64 makes Convert.FromBase64String throw FormatException, which the catch
        /// turns into null.
        /// </summary>
        public string DecryptFromBase64(string text, bool encoded)
        {
            try
            {
                string base64;
                if (encoded)
                {
                    base64 = CipherHelper.RestoreBase64(text);
                }
                else
                {
                    base64 = text;
                }
                byte[] data = Convert.FromBase64String(base64);
                if ((data == null) || (data.Length == 0))
                {
                    Log.h("Could not decode data.");
                    return null;
                }
                return JsonStore.Utf8BytesToString(this.Decrypt(data), true);
            }
            catch (Exception exception)
            {
                Log.A(exception, null);
                return null;
            }
        }

        /// <summary>
        /// Streams data through CryptStream with the instance key, using the salt as the initial
        /// counter.
        /// </summary>
        private byte[] EncryptWithSalt(byte[] data, byte[] salt)
        {
            using (MemoryStream input = new MemoryStream(data))
            {
                using (MemoryStream output = new MemoryStream())
                {
                    CryptStream(this.key, salt, input, output, true);
                    output.Flush();
                    return output.ToArray();
                }
            }
        }

        /// <summary>
        /// Makes the same call as EncryptWithSalt: XOR with the same keystream undoes itself. It
        /// must keep the same little-endian counter flag, or any data longer than one block would
        /// decrypt wrongly.
        /// </summary>
        private byte[] DecryptWithSalt(byte[] data, byte[] salt)
        {
            using (MemoryStream input = new MemoryStream(data))
            {
                using (MemoryStream output = new MemoryStream())
                {
                    CryptStream(this.key, salt, input, output, true);
                    output.Flush();
                    return output.ToArray();
                }
            }
        }

        /// <summary>
        /// Writes salt and ciphertext at the handle's current position. The file is not closed
        /// here, so ownership of the handle stays with the caller.
        /// </summary>
        public bool SaveEncrypted(FileSystem file, byte[] data)
        {
            if (file == null)
            {
                Log.K(null);
                return false;
            }
            if ((data == null) || (data.Length == 0))
            {
                Log.K(null);
                return false;
            }
            byte[] buffer = this.Encrypt(data);
            if (buffer == null)
            {
                return false;
            }
            if (!file.WriteBytes(in buffer, 0, null))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same as SaveEncrypted, but writes the whole file through FileSystem.WriteAllBytes.
        /// </summary>
        public bool SaveEncryptedToPath(string path, byte[] data)
        {
            if (StringHelper.A(path))
            {
                Log.K(null);
                return false;
            }
            if ((data == null) || (data.Length == 0))
            {
                Log.K(null);
                return false;
            }
            byte[] buffer = this.Encrypt(data);
            if (buffer == null)
            {
                return false;
            }
            if (!FileSystem.WriteAllBytes(path, buffer, false))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates the file before serializing. Every later failure closes it and deletes the path,
        /// so a failed save does not leave a partial or empty file behind.
        /// </summary>
        public bool SaveStructToPath<T>(string path, T value) where T: struct
        {
            if (StringHelper.A(path))
            {
                Log.K(null);
                return false;
            }
            FileSystem file = new FileSystem();
            if (!file.CreateFile(path, false))
            {
                return false;
            }
            byte[] data = JsonStore.StructToBytes(value);
            if (data == null)
            {
                file.Close();
                FileSystem.DeleteFile(path, true);
                return false;
            }
            byte[] buffer = this.Encrypt(data);
            if (buffer == null)
            {
                file.Close();
                FileSystem.DeleteFile(path, true);
                return false;
            }
            if (!file.WriteBytes(in buffer, 0, null))
            {
                file.Close();
                FileSystem.DeleteFile(path, true);
                return false;
            }
            file.Close();
            return true;
        }

        /// <summary>
        /// Writes struct bytes plus a 16-byte salt at the handle's position. ReadStructFromHandle
        /// reads them back using the struct's size.
        /// </summary>
        public bool SaveStructToHandle<T>(FileSystem file, T value) where T: struct
        {
            if (file == null)
            {
                Log.K(null);
                return false;
            }
            byte[] data = JsonStore.StructToBytes(value);
            if (data == null)
            {
                return false;
            }
            byte[] buffer = this.Encrypt(data);
            if (buffer == null)
            {
                return false;
            }
            if (!file.WriteBytes(in buffer, 0, null))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Proto-serializes through JsonStore.ProtoSerialize and then encrypts. LoadObject and
        /// DecryptObject read this format, not the JSON loaders.
        /// </summary>
        public byte[] EncryptObject<T>(T value) where T: new()
        {
            if (ReferenceEquals(value, null))
            {
                Log.K(null);
                return null;
            }
            byte[] buffer = JsonStore.ProtoSerialize<T>(value, true);
            if (buffer == null)
            {
                return null;
            }
            byte[] buffer2 = this.Encrypt(buffer);
            if (buffer2 == null)
            {
                return null;
            }
            return buffer2;
        }

        /// <summary>
        /// success stays false on null input or on a failed decryption. Otherwise it is whatever
        /// JsonStore.ProtoDeserializeOut reports.
        /// </summary>
        public T DecryptObject<T>(byte[] data, out bool success) where T: new()
        {
            success = false;
            if (data == null)
            {
                Log.K(null);
                return default(T);
            }
            byte[] buffer = this.Decrypt(data);
            if (buffer == null)
            {
                return default(T);
            }
            return JsonStore.ProtoDeserializeOut<T>(buffer, out success, true);
        }

        /// <summary>
        /// Encrypts before creating the file, so a serialization or encryption failure does not
        /// touch the path.
        /// </summary>
        public bool SaveObjectToPath<T>(string path, T value) where T: new()
        {
            if (StringHelper.A(path))
            {
                Log.K(null);
                return false;
            }
            byte[] buffer = this.EncryptObject<T>(value);
            if (buffer == null)
            {
                return false;
            }
            FileSystem file = new FileSystem();
            if (!file.CreateFile(path, false))
            {
                return false;
            }
            if (!file.WriteBytes(in buffer, 0, null))
            {
                file.Close();
                return false;
            }
            file.Close();
            return true;
        }

        /// <summary>
        /// Returns false when StringHelper.A holds for fileName, and otherwise delegates to
        /// SaveObjectToPath with fileName as the path.
        /// </summary>
        public bool SaveObjectNamed<T>(string folder, string fileName, T value) where T: new()
        {
            if (StringHelper.A(fileName))
            {
                Log.K(null);
                return false;
            }
            return this.SaveObjectToPath<T>(fileName, value);
        }

        /// <summary>
        /// Performs the same proto-plus-encryption steps as EncryptObject, but writes to an open
        /// handle that the caller keeps and closes.
        /// </summary>
        public bool SaveObjectToHandle<T>(FileSystem file, T value) where T: new()
        {
            if (file == null)
            {
                Log.K(null);
                return false;
            }
            if (ReferenceEquals(value, null))
            {
                Log.K(null);
                return false;
            }
            byte[] data = JsonStore.ProtoSerialize<T>(value, true);
            if (data == null)
            {
                return false;
            }
            byte[] buffer = this.Encrypt(data);
            if (buffer == null)
            {
                return false;
            }
            if (!file.WriteBytes(in buffer, 0, null))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// length is the plaintext size. The read asks for length + 16 bytes to cover the salt, so
        /// length 20 reads 36 bytes.
        /// </summary>
        public byte[] ReadEncrypted(FileSystem file, int length)
        {
            if (file == null)
            {
                Log.K(null);
                return null;
            }
            if (length <= 0)
            {
                Log.K(null);
                return null;
            }
            byte[] buffer = file.ReadBytes(length + SaltSize);
            if (buffer == null)
            {
                return null;
            }
            return this.Decrypt(buffer);
        }

        /// <summary>
        /// Unlike ReadEncrypted, length is not range-checked. With length 0 it reads just the
        /// 16-byte salt and Decrypt returns an empty array.
        /// </summary>
        public byte[] ReadEncryptedFromPath(string path, int length)
        {
            if (StringHelper.A(path))
            {
                Log.K(null);
                return null;
            }
            FileSystem file = new FileSystem();
            if (!file.OpenFile(path, true))
            {
                return null;
            }
            byte[] buffer = file.ReadBytes(length + SaltSize);
            if (buffer == null)
            {
                file.Close();
                return null;
            }
            file.Close();
            return this.Decrypt(buffer);
        }

        /// <summary>
        /// Reads the entire file named by fileName and decrypts it; the returned bytes are not
        /// converted to a string.
        /// </summary>
        public byte[] ReadEncryptedString(string folder, string fileName)
        {
            if (StringHelper.A(fileName))
            {
                Log.K(null);
                return null;
            }
            byte[] buffer = FileSystem.ReadAllBytes(fileName);
            if (buffer == null)
            {
                return null;
            }
            return this.Decrypt(buffer);
        }

        /// <summary>
        /// The struct's size from JsonStore.GetStructSizeOrNull fixes how many bytes to read: size
        /// + 16. The decrypted bytes are then copied into value in place.
        /// </summary>
        public bool ReadStructFromHandle<T>(FileSystem file, ref T value) where T: struct
        {
            if (file == null)
            {
                Log.K(null);
                return false;
            }
            int? size = JsonStore.GetStructSizeOrNull(value);
            if (!size.HasValue)
            {
                return false;
            }
            byte[] buffer = file.ReadBytes(size.Value + SaltSize);
            if (buffer == null)
            {
                return false;
            }
            byte[] buffer2 = this.Decrypt(buffer);
            if (buffer2 == null)
            {
                return false;
            }
            if (!JsonStore.BytesToStructRef<T>(buffer2, ref value, 0))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns null rather than throwing when file or length is missing, when length is not
        /// positive, or when the read or decryption fails.
        /// </summary>
        public async Task<T?> ReadStructAsync<T>(FileSystem file, int? length) where T: struct
        {
            if ((file == null) || !length.HasValue || (length.Value <= 0))
            {
                Log.K(null);
                return null;
            }
            byte[] buffer = await file.ReadBytesAsync(length.Value + SaltSize);
            if (buffer == null)
            {
                return null;
            }
            byte[] buffer2 = this.Decrypt(buffer);
            if (buffer2 == null)
            {
                return null;
            }
            return JsonStore.BytesToStruct<T>(buffer2, 0);
        }

        /// <summary>
        /// Closes the file right after reading, before decrypting, so the handle is released even
        /// if decryption or conversion fails.
        /// </summary>
        public bool ReadStructFromPath<T>(string path, ref T value) where T: struct
        {
            if (StringHelper.A(path))
            {
                Log.K(null);
                return false;
            }
            int? size = JsonStore.GetStructSizeOrNull(value);
            if (!size.HasValue)
            {
                return false;
            }
            FileSystem file = new FileSystem();
            if (!file.OpenFile(path, true))
            {
                return false;
            }
            byte[] buffer = file.ReadBytes(size.Value + SaltSize);
            if (buffer == null)
            {
                file.Close();
                return false;
            }
            file.Close();
            byte[] buffer2 = this.Decrypt(buffer);
            if (buffer2 == null)
            {
                return false;
            }
            if (!JsonStore.BytesToStructRef<T>(buffer2, ref value, 0))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the whole file, decrypts it and proto-deserializes it. A missing file, bad data or
        /// a wrong key returns default(T), with nothing to tell these apart.
        /// </summary>
        public T LoadObject<T>(string path) where T: new()
        {
            if (StringHelper.A(path))
            {
                Log.K(null);
                return default(T);
            }
            byte[] buffer = FileSystem.ReadAllBytes(path);
            if (buffer == null)
            {
                return default(T);
            }
            byte[] buffer2 = this.Decrypt(buffer);
            if (buffer2 == null)
            {
                return default(T);
            }
            return JsonStore.ProtoDeserialize<T>(buffer2, true);
        }

        /// <summary>
        /// Asynchronous form of LoadObject. Only the file read is awaited; decryption and
        /// deserialization run synchronously after it.
        /// </summary>
        public async Task<T> LoadObjectAsync<T>(string path) where T: new()
        {
            if (StringHelper.A(path))
            {
                Log.K(null);
                return default(T);
            }
            byte[] buffer = await FileSystem.ReadAllBytesAsync(path);
            if (buffer == null)
            {
                return default(T);
            }
            byte[] buffer2 = this.Decrypt(buffer);
            if (buffer2 == null)
            {
                return default(T);
            }
            return JsonStore.ProtoDeserialize<T>(buffer2, true);
        }

        /// <summary>
        /// Same steps as LoadObject, but with fileName used as the path.
        /// </summary>
        public T LoadObjectNamed<T>(string folder, string fileName) where T: new()
        {
            if (StringHelper.A(fileName))
            {
                Log.K(null);
                return default(T);
            }
            byte[] buffer = FileSystem.ReadAllBytes(fileName);
            if (buffer == null)
            {
                return default(T);
            }
            byte[] buffer2 = this.Decrypt(buffer);
            if (buffer2 == null)
            {
                return default(T);
            }
            return JsonStore.ProtoDeserialize<T>(buffer2, true);
        }

        /// <summary>
        /// Serializes through FileSystem.JsonFileWriter.ToJson and encrypts the UTF-8 text without
        /// compression. DecryptJson, LoadObjectFromPath and LoadObjectNamedFromPath read this
        /// format.
        /// </summary>
        public byte[] EncryptJson<T>(T value)
        {
            if (ReferenceEquals(value, null))
            {
                Log.K(null);
                return null;
            }
            try
            {
                string text1 = FileSystem.JsonFileWriter.ToJson<T>(value);
                return this.EncryptString(text1);
            }
            catch (Exception exception)
            {
                Log.A(exception, null);
                return null;
            }
        }

        /// <summary>
        /// Decrypts to text and parses it with Newtonsoft JsonConvert. An empty or undecryptable
        /// payload returns default(T) with success left false.
        /// </summary>
        public T DecryptJson<T>(byte[] data, out bool success)
        {
            T local;
            success = false;
            if (data == null)
            {
                Log.K(null);
                return default(T);
            }
            string text1 = this.DecryptToString(data);
            if (StringHelper.A(text1))
            {
                return default(T);
            }
            try
            {
                // success is set before parsing and reset in the catch, so it ends true only if
                // DeserializeObject did not throw.
                success = true;
                local = JsonConvert.DeserializeObject<T>(text1);
            }
            catch (Exception exception)
            {
                Log.A(exception, null);
                success = false;
                local = default(T);
            }
            return local;
        }

        /// <summary>
        /// Writes the encrypted, uncompressed JSON form from EncryptJson as the whole file.
        /// </summary>
        public bool SaveObject<T>(string path, T value)
        {
            if (StringHelper.A(path))
            {
                Log.K(null);
                return false;
            }
            byte[] buffer = this.EncryptJson<T>(value);
            if (buffer == null)
            {
                return false;
            }
            if (!FileSystem.WriteAllBytes(path, buffer, false))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Asynchronous form of SaveObject. Encryption still runs synchronously; only the write is
        /// awaited.
        /// </summary>
        public async Task<bool> SaveObjectAsync<T>(string path, T value)
        {
            if (StringHelper.A(path))
            {
                Log.K(null);
                return false;
            }
            byte[] buffer = this.EncryptJson<T>(value);
            if (buffer == null)
            {
                return false;
            }
            if (!await FileSystem.WriteAllBytesAsync(path, buffer))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false when StringHelper.A holds for fileName, and otherwise saves through
        /// SaveObject with fileName as the path.
        /// </summary>
        public bool SaveObjectNamed2<T>(string folder, string fileName, T value)
        {
            if (StringHelper.A(fileName))
            {
                Log.K(null);
                return false;
            }
            return this.SaveObject<T>(fileName, value);
        }

        /// <summary>
        /// Asynchronous counterpart of SaveObjectNamed2, awaiting SaveObjectAsync with fileName as
        /// the path.
        /// </summary>
        public async Task<bool> SaveObjectNamedAsync<T>(string folder, string fileName, T value)
        {
            if (StringHelper.A(fileName))
            {
                Log.K(null);
                return false;
            }
            return await this.SaveObjectAsync<T>(fileName, value);
        }

        /// <summary>
        /// Reads a file written by SaveObject. success stays false unless DecryptJson parses the
        /// decrypted text.
        /// </summary>
        public T LoadObjectFromPath<T>(string path, out bool success)
        {
            success = false;
            if (StringHelper.A(path))
            {
                Log.K(null);
                return default(T);
            }
            byte[] buffer = FileSystem.ReadAllBytes(path);
            if (buffer == null)
            {
                return default(T);
            }
            return this.DecryptJson<T>(buffer, out success);
        }

        /// <summary>
        /// Same as LoadObjectFromPath, but with fileName as the path.
        /// </summary>
        public T LoadObjectNamedFromPath<T>(string folder, string fileName, out bool success)
        {
            success = false;
            if (StringHelper.A(fileName))
            {
                Log.K(null);
                return default(T);
            }
            byte[] buffer = FileSystem.ReadAllBytes(fileName);
            if (buffer == null)
            {
                return default(T);
            }
            return this.DecryptJson<T>(buffer, out success);
        }

        /// <summary>
        /// Checks the file size against the expected plaintext length plus the salt. Returns null
        /// when the size is unavailable, and otherwise true only on an exact match.
        /// </summary>
        public bool? CheckValue(string path, uint length)
        {
            long? size = FileSystem.GetFileSize(path, true);
            if (!size.HasValue)
            {
                return null;
            }
            // With length 100, only a 116-byte file matches. The uint and int sum is computed as
            // long, so it cannot overflow.
            if (size.Value != (length + SaltSize))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Passes the bytes through CipherHelper.CompressBytes, with the compress flag, before
        /// encrypting. LoadBytes must therefore be used to read the file back.
        /// </summary>
        public bool SaveBytes(string path, byte[] data, bool compress = true)
        {
            if (StringHelper.A(path))
            {
                Log.K(null);
                return false;
            }
            if (ArrayHelper.A<byte>(data, false))
            {
                Log.n(null);
                return false;
            }
            byte[] buffer = CipherHelper.CompressBytes(data, compress);
            if (buffer == null)
            {
                return false;
            }
            byte[] buffer2 = this.Encrypt(buffer);
            if (buffer2 == null)
            {
                return false;
            }
            if (!FileSystem.WriteAllBytes(path, buffer2, false))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reverses SaveBytes: decrypts the whole file, then decompresses it. success is set only
        /// after both steps return non-null.
        /// </summary>
        public byte[] LoadBytes(string path, out bool success)
        {
            success = false;
            if (!FileSystem.FileExists(path, false))
            {
                return null;
            }
            // The FileExists check above is separate from the read, so a null from ReadAllBytes
            // still ends in Decrypt's null path.
            byte[] buffer = this.Decrypt(FileSystem.ReadAllBytes(path));
            if (buffer == null)
            {
                return null;
            }
            byte[] buffer2 = CipherHelper.DecompressBytes(buffer);
            if (buffer2 == null)
            {
                return null;
            }
            success = true;
            return buffer2;
        }

        /// <summary>
        /// Produces unencrypted, compressed UTF-8 JSON: Newtonsoft serialization, then
        /// StringToUtf8Bytes, then CompressBytes. It is static, needs no key and is the inverse of
        /// DeserializeJson.
        /// </summary>
        public static byte[] SerializeJson<T>(T value)
        {
            if (ReferenceEquals(value, null))
            {
                Log.K(null);
                return null;
            }
            string text1;
            try
            {
                text1 = JsonConvert.SerializeObject(value);
            }
            catch (Exception exception)
            {
                Log.A(exception, null);
                return null;
            }
            byte[] buffer = JsonStore.StringToUtf8Bytes(text1, false);
            if (buffer == null)
            {
                return null;
            }
            return CipherHelper.CompressBytes(buffer, true);
        }

        /// <summary>
        /// Compressed JSON followed by salted encryption. The result is null if either step fails.
        /// </summary>
        public byte[] SerializeAndEncrypt<T>(T value)
        {
            byte[] buffer = SerializeJson<T>(value);
            return ((buffer == null) ? null : this.Encrypt(buffer));
        }

        /// <summary>
        /// Writes the compressed and encrypted JSON form. LoadEncryptedObject reads it back.
        /// </summary>
        public bool SaveEncryptedObject<T>(string path, T value)
        {
            if (StringHelper.A(path))
            {
                Log.K(null);
                return false;
            }
            byte[] buffer = this.SerializeAndEncrypt<T>(value);
            if (buffer == null)
            {
                return false;
            }
            if (!FileSystem.WriteAllBytes(path, buffer, false))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Asynchronous form of SaveEncryptedObject. Only the file write is awaited.
        /// </summary>
        public async Task<bool> SaveEncryptedObjectAsync<T>(string path, T value)
        {
            if (StringHelper.A(path))
            {
                Log.K(null);
                return false;
            }
            byte[] buffer = this.SerializeAndEncrypt<T>(value);
            if (buffer == null)
            {
                return false;
            }
            if (!await FileSystem.WriteAllBytesAsync(path, buffer))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Unlike the other named savers, this one passes both folder and fileName to
        /// FileSystem.WriteBytesForPlatformAsync. LoadEncryptedObjectNamed is its reader.
        /// </summary>
        public async Task<bool> SaveEncryptedNamedAsync<T>(string folder, string fileName, T value)
        {
            if (StringHelper.A(fileName))
            {
                Log.K(null);
                return false;
            }
            byte[] buffer = this.SerializeAndEncrypt<T>(value);
            if (buffer == null)
            {
                return false;
            }
            if (!await FileSystem.WriteBytesForPlatformAsync(folder, fileName, buffer))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reverses SerializeJson: decompresses, decodes UTF-8 and parses JSON. success becomes
        /// true only after parsing succeeds.
        /// </summary>
        public static T DeserializeJson<T>(byte[] data, out bool success)
        {
            success = false;
            if (data == null)
            {
                Log.K(null);
                return default(T);
            }
            byte[] buffer = CipherHelper.DecompressBytes(data);
            if (buffer == null)
            {
                return default(T);
            }
            string text1 = JsonStore.Utf8BytesToString(buffer, false);
            if (text1 == null)
            {
                return default(T);
            }
            try
            {
                T local = JsonConvert.DeserializeObject<T>(text1);
                success = true;
                return local;
            }
            catch (Exception exception)
            {
                Log.h("Data not valid.");
                Log.A(exception, null);
                return default(T);
            }
        }

        /// <summary>
        /// Reads a file written by SaveEncryptedObject: decrypts it, then hands the bytes to
        /// DeserializeJson.
        /// </summary>
        public T LoadEncryptedObject<T>(string path, out bool success)
        {
            success = false;
            if (!FileSystem.FileExists(path, false))
            {
                return default(T);
            }
            byte[] buffer = this.Decrypt(FileSystem.ReadAllBytes(path));
            if (buffer == null)
            {
                return default(T);
            }
            bool flag;
            T local = DeserializeJson<T>(buffer, out flag);
            if (!flag)
            {
                return default(T);
            }
            success = true;
            return local;
        }

        /// <summary>
        /// Mirror of SaveEncryptedNamedAsync: checks and reads through the folder-and-fileName
        /// FileSystem calls, then decrypts and deserializes as LoadEncryptedObject does.
        /// </summary>
        public T LoadEncryptedObjectNamed<T>(string folder, string fileName, out bool success)
        {
            success = false;
            if (!FileSystem.FileExistsAtPath(folder, fileName, false))
            {
                return default(T);
            }
            byte[] buffer = this.Decrypt(FileSystem.ReadBytesForPlatform(folder, fileName));
            if (buffer == null)
            {
                return default(T);
            }
            bool flag;
            T local = DeserializeJson<T>(buffer, out flag);
            if (!flag)
            {
                return default(T);
            }
            success = true;
            return local;
        }

        /// <summary>
        /// Encrypts in place, starting at offset, and only whole 8-byte blocks. For example, 21
        /// bytes after offset give a count of 16, and the last 5 bytes stay unchanged.
        /// </summary>
        public static bool EncryptWithBlowfish(string key, byte[] data, int offset = 0)
        {
            if ((data == null) || (data.Length <= offset))
            {
                Log.h("No data.");
                return false;
            }
            // The key must have at least 8 characters. It is converted with Encoding.ASCII, which
            // turns non-ASCII characters into '?'.
            if ((key == null) || (key.Length < 8))
            {
                Log.h("Invalid key.");
                return false;
            }
            try
            {
                Blowfish blowfish = new Blowfish(Encoding.ASCII.GetBytes(key));
                int length = data.Length - offset;
                int count = length - (length % 8);
                blowfish.Encipher(data, count, offset);
                return true;
            }
            catch (Exception exception)
            {
                Log.A(exception, null);
                return false;
            }
        }

        /// <summary>
        /// Decrypts the whole array in place from index 0, again only up to the last full 8-byte
        /// block. It undoes EncryptWithBlowfish only when that was called with offset 0.
        /// </summary>
        public static bool DecryptWithBlowfish(string key, byte[] data)
        {
            if (ArrayHelper.A<byte>(data, false))
            {
                Log.h("No data.");
                return false;
            }
            if ((key == null) || (key.Length < 8))
            {
                Log.h("Invalid key.");
                return false;
            }
            int length = data.Length;
            try
            {
                Blowfish blowfish = new Blowfish(Encoding.ASCII.GetBytes(key));
                int count = length - (length % 8);
                blowfish.Decipher(data, count, 0);
                return true;
            }
            catch (Exception exception)
            {
                Log.A(exception, null);
                return false;
            }
        }

        /// <summary>
        /// Decrypts length bytes starting at offset, in place. It rejects a negative offset, a
        /// non-positive length, or a range that runs past the end of the array.
        /// </summary>
        public static bool DecryptWithBlowfishRange(string key, byte[] data, int offset, int length)
        {
            if (ArrayHelper.A<byte>(data, false))
            {
                Log.n(null);
                return false;
            }
            if ((offset < 0) || (length <= 0))
            {
                Log.K(null);
                return false;
            }
            if ((offset + length) > data.Length)
            {
                Log.h("Not enough data.");
                return false;
            }
            if ((key == null) || (key.Length < 8))
            {
                Log.h("Invalid key.");
                return false;
            }
            try
            {
                Blowfish blowfish = new Blowfish(Encoding.ASCII.GetBytes(key));
                // For example, length 13 rounds down to 8, so only the first block of the range is
                // deciphered.
                int count = length - (length % 8);
                blowfish.Decipher(data, count, offset);
                return true;
            }
            catch (Exception exception)
            {
                Log.A(exception, null);
                return false;
            }
        }

        /// <summary>
        /// Applies counter mode: each 16-byte counter block is encrypted with AES-ECB to make
        /// keystream, which is XORed byte by byte into output. Encryption and decryption are the
        /// same operation, and output has exactly as many bytes as input.
        /// </summary>
        public static void CryptStream(byte[] key, byte[] salt, Stream input, Stream output, bool littleEndian)
        {
            // ECB with no padding encrypts exactly one counter block per TransformBlock call. The
            // data itself never passes through AES, so it needs no padding.
            AesManaged aes = new AesManaged { Mode = CipherMode.ECB, Padding = PaddingMode.None };
            int blockSize = aes.BlockSize / 8;
            if (salt.Length != blockSize)
            {
                // The salt serves as the initial counter block, so its length must equal the AES
                // block size.
                throw new ArgumentException(string.Format("Salt size must be same as block size (actual: {0}, expected: {1})", salt.Length, blockSize));
            }
            // Cloned so that incrementing the counter does not change the caller's salt array.
            byte[] counter = (byte[]) salt.Clone();
            Queue<byte> keyStream = new Queue<byte>();
            byte[] iv = new byte[blockSize];
            // The all-zero IV has no effect in ECB mode; it only satisfies CreateEncryptor's
            // signature.
            ICryptoTransform encryptor = aes.CreateEncryptor(key, iv);
            int value;
            while ((value = input.ReadByte()) != -1)
            {
                // A new keystream block is generated only after all 16 bytes of the previous one
                // are used. A 40-byte input therefore uses three blocks: 16 + 16 + 8 bytes.
                if (keyStream.Count == 0)
                {
                    byte[] block = new byte[blockSize];
                    encryptor.TransformBlock(counter, 0, counter.Length, block, 0);
                    // Little-endian increment: byte 0 is least significant, and a byte that wraps
                    // from 255 to 0 carries into the next. The counter is incremented after being
                    // encrypted, so the first block uses the salt itself.
                    if (littleEndian)
                    {
                        for (int i = 0; i < counter.Length; i++)
                        {
                            if (++counter[i] != 0)
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Big-endian increment: the last byte is least significant, and carries
                        // move toward index 0. Both sides must use the same order to produce the
                        // same keystream.
                        for (int i = counter.Length - 1; i >= 0; i--)
                        {
                            if (++counter[i] != 0)
                            {
                                break;
                            }
                        }
                    }
                    foreach (byte b in block)
                    {
                        keyStream.Enqueue(b);
                    }
                }
                // Each output byte is the input byte XOR the next keystream byte, so applying the
                // same keystream again restores the original.
                byte mask = keyStream.Dequeue();
                output.WriteByte((byte) (((byte) value) ^ mask));
            }
        }

        /// <summary>
        /// Converts the text to UTF-8, Blowfish-encrypts the whole 8-byte blocks in place with no
        /// salt, and Base64-encodes the result, optionally in URL-safe form. Trailing bytes beyond
        /// the last full block appear in the output unencrypted.
        /// </summary>
        public static string EncryptWithBlowfishToBase64(string key, string text, bool encode)
        {
            byte[] data = JsonStore.StringToUtf8Bytes(text, false);
            if (data == null)
            {
                return null;
            }
            if (!EncryptWithBlowfish(key, data, 0))
            {
                return null;
            }
            string base64 = null;
            try
            {
                base64 = Convert.ToBase64String(data);
            }
            catch (Exception exception)
            {
                Log.A(exception, null);
            }
            if (base64 == null)
            {
                Log.h("Could not convert data to base64.");
                return null;
            }
            if (!encode)
            {
                return base64;
            }
            return CipherHelper.MakeUrlSafe(base64);
        }
    }
}
