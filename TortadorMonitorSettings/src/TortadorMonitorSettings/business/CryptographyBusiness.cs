/*
 * Encrypts and decrypts strings with AES, using a 32-byte key and a 16-byte IV kept as two files
 * in one folder. Each constructor loads both files before any other call and creates them from
 * random bytes the first time. The key file is wrapped with DPAPI at machine scope, while the IV
 * file is stored as raw bytes. Encrypt returns Base64 ciphertext. Decrypt reverses it, and hands
 * back its input unchanged when that input is not Base64 or fails to decrypt.
 */
using System.IO;
using System.Security.Cryptography;
using tortador.distributor.monitor.business.cache;

namespace tortador.distributor.monitor.business
{
  public class CryptographyBusiness
  {
    /// <summary>
    /// With LocalMachine scope, any account on this machine can unprotect the key file, but the
    /// file cannot be unprotected on another machine.
    /// </summary>
    private const DataProtectionScope scope = DataProtectionScope.LocalMachine;

    private byte[] key;
    private byte[] iv;

    public CryptographyBusiness()
    {
      // The default folder is the parent of the application's base directory, so the key and IV
      // files sit beside the app folder rather than inside it.
      string pathFiles = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, @"..\");

      GenerateKey(pathFiles);
      GenerateIv(pathFiles);
    }

    public CryptographyBusiness(string pathFiles)
    {
      GenerateKey(pathFiles);
      GenerateIv(pathFiles);
    }

    public string Encrypt(string text)
    {
      using (Aes aesAlg = Aes.Create())
      {
        aesAlg.Key = this.key;
        aesAlg.IV = this.iv;

        ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

        using (MemoryStream msEncrypt = new MemoryStream())
        {
          using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
          using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
            swEncrypt.Write(text);

          // ToArray runs after the CryptoStream has been disposed, which writes the final padded
          // block; reading the stream inside that using would lose it.
          return System.Convert.ToBase64String(msEncrypt.ToArray());
        }
      }
    }

    public string Decrypt(string text)
    {
      // Input that is not valid Base64, or whose padding check fails under this key and IV, is
      // returned as it came, so plain text values pass through untouched.
      try
      {
        byte[] cipherText = System.Convert.FromBase64String(text);

        using (Aes aesAlg = Aes.Create())
        {
          aesAlg.Key = this.key;
          aesAlg.IV = this.iv;

          ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

          using (MemoryStream msDecrypt = new MemoryStream(cipherText))
          using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
          using (StreamReader srDecrypt = new StreamReader(csDecrypt))
            return srDecrypt.ReadToEnd();
        }
      }
      catch (System.FormatException)
      { return text; }
      catch (CryptographicException)
      { return text; }

    }

    /// <summary>
    /// Fills a buffer of the given size from the cryptographic RNG: 32 bytes give an AES-256 key,
    /// and 16 bytes match the AES block size needed for the IV.
    /// </summary>
    private byte[] GenerateKey(int size)
    {
      byte[] key = new byte[size];

      using (RNGCryptoServiceProvider rngCsp = new RNGCryptoServiceProvider())
        rngCsp.GetBytes(key);

      return key;
    }

    private void GenerateIv(string path)
    {
      string filePath = Path.Combine(path, SettingsConstants.CRYPTOGRAPHY_IVFILE);

      if (File.Exists(filePath))
      {
        this.iv = File.ReadAllBytes(filePath);
        return;
      }

      // The IV is written and then read back, so the in-memory IV always matches the file content.
      File.WriteAllBytes(filePath, GenerateKey(16));
      this.iv = File.ReadAllBytes(filePath);
    }
    private void GenerateKey(string path)
    {
      string filePath = Path.Combine(path, SettingsConstants.CRYPTOGRAPHY_KEYFILE);

      if (File.Exists(filePath))
      {
        this.key = ProtectedData.Unprotect(File.ReadAllBytes(filePath), null, scope);
        return;
      }

      // The new key is protected before it is written and then unprotected from the file, so this
      // run gets its key the same way later runs will.
      File.WriteAllBytes(filePath, ProtectedData.Protect(GenerateKey(32), null, scope));
      this.key = ProtectedData.Unprotect(File.ReadAllBytes(filePath), null, scope);
    }
  }
}
