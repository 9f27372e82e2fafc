/*
 * Reads secrets from appsettings.json and keeps them encrypted at rest. Each public accessor
 * reloads the file, tries to AES-decrypt the value under the requested key and returns the
 * plaintext. A value that is not Base64, or that fails decryption, is taken as plaintext: it is
 * returned as is and replaced in the file by its encrypted Base64 form. The first read of a plain
 * value therefore encrypts it in place, and later reads decrypt it. The AES key and IV are kept in
 * files next to the application folder and are created on first use.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Security.Cryptography;

namespace selrolin.tools
{
    public static class EncryptedSettings
    {
        private static IConfiguration configuration;

        public static string ConnectionString()
        {
            return DecriptarEncriptarSalvarConfiguracao("ConnectionStrings:DefaultConnection");
        }

        public static string FunctionKey()
        {
            return DecriptarEncriptarSalvarConfiguracao("ApiSettings:Key");

        }
        public static string FunctionMonitorKey()
        {
            return DecriptarEncriptarSalvarConfiguracao("ApiSettings:keyMonitor");

        }



        private static void CarregarConfiguracao()
        {
            configuration = new ConfigurationBuilder()
             .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
             .AddJsonFile("appsettings.json")
             .Build();
        }


        /// <summary>
        /// Keys use the colon path syntax: "ApiSettings:Key" names the Key property inside the
        /// ApiSettings object. Each call reloads the configuration and builds a new Criptografia,
        /// so it rereads appsettings.json and the key and IV files.
        /// </summary>
        private static string DecriptarEncriptarSalvarConfiguracao(string chave)
        {
            CarregarConfiguracao();
            string conexaoDescrip = string.Empty;
            string conexaoCrip = string.Empty;

            Criptografia cripto = new();

            string decriptando = configuration[chave];
            bool isEncriptado = true;
            // Any value that parses as Base64 and decrypts with valid padding counts as already
            // encrypted and is returned in decrypted form.
            conexaoDescrip = cripto.Decrypt(decriptando, ref isEncriptado);

            if (!isEncriptado)
            {
                conexaoDescrip = decriptando;
                conexaoCrip = cripto.Encrypt(decriptando);
                AtualizaAppConfig(chave, conexaoCrip);
            }

            return conexaoDescrip;


        }

        private static void AtualizaAppConfig(string key, string value)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
            JObject json = JObject.Parse(File.ReadAllText(path));

            // Walks to the parent object of the last segment. For "ApiSettings:Key", currentJson
            // becomes json["ApiSettings"] and its "Key" property is overwritten. A missing
            // intermediate section is skipped, so the value lands on the deepest object that
            // exists.
            string[] subKeys = key.Split(':');
            JObject currentJson = json;
            for (int i = 0; i < subKeys.Length - 1; i++)
            {
                if (currentJson[subKeys[i]] != null)
                    currentJson = (JObject)currentJson[subKeys[i]];
            }

            currentJson[subKeys[^1]] = value;
            File.WriteAllText(path, json.ToString());
        }


        /// <summary>
        /// Holds a 32-byte AES key and a 16-byte IV, loaded from cripto.key and cripto.iv in the
        /// parent of the base directory, or written there first if the files are missing.
        /// </summary>
        private class Criptografia
        {
            public const string CRYPTOGRAPHY_KEYFILE = "cripto.key";
            public const string CRYPTOGRAPHY_IVFILE = "cripto.iv";
            private const DataProtectionScope scope = DataProtectionScope.LocalMachine;
            private byte[] key;
            private byte[] iv;

            public Criptografia()
            {
                string pathFiles = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\");
                GenerateKey(pathFiles);
                GenerateIv(pathFiles);
            }

            /// <summary>
            /// Uses the Aes.Create defaults, CBC mode with PKCS7 padding, and the same stored IV
            /// for every value, so equal plaintexts give equal Base64 output.
            /// </summary>
            public string Encrypt(string text)
            {
                using Aes aesAlg = Aes.Create();
                aesAlg.Key = key;
                aesAlg.IV = iv;
                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);
                using MemoryStream msEncrypt = new();
                using (CryptoStream csEncrypt = new(msEncrypt, encryptor, CryptoStreamMode.Write))
                using (StreamWriter swEncrypt = new(csEncrypt))
                {
                    // Disposing the writer and the CryptoStream at the end of this block flushes
                    // the final padded block into msEncrypt before ToArray reads it.
                    swEncrypt.Write(text);
                }
                return Convert.ToBase64String(msEncrypt.ToArray());
            }

            public string Decrypt(string text, ref bool isEncriptado)
            {
                isEncriptado = true;
                try
                {
                    byte[] textByte = Convert.FromBase64String(text);
                    using Aes aesAlg = Aes.Create();
                    aesAlg.Key = key;
                    aesAlg.IV = iv;
                    ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);
                    using MemoryStream msDecrypt = new(textByte);
                    using CryptoStream csDecrypt = new(msDecrypt, decryptor, CryptoStreamMode.Read);
                    using StreamReader srDecrypt = new(csDecrypt);
                    return srDecrypt.ReadToEnd();
                }
                catch (FormatException)
                {
                    // The value is not Base64, so it is taken as plaintext.
                    isEncriptado = false;
                    return text;
                }
                catch (CryptographicException)
                {
                    // A wrong key or invalid padding also leads to the value being treated as
                    // plaintext.
                    isEncriptado = false;
                    return text;
                }
            }

            /// <summary>
            /// Fills a buffer of the requested size with cryptographically random bytes. It is
            /// called with 32 for the key and 16 for the IV.
            /// </summary>
            private byte[] GenerateKey(int size)
            {
                byte[] keys = new byte[size];
                using (var rng = new RNGCryptoServiceProvider())
                {
                    rng.GetBytes(keys);
                }
                return keys;
            }

            private void GenerateIv(string path)
            {
                string pathIv = Path.Combine(path, CRYPTOGRAPHY_IVFILE);
                if (File.Exists(pathIv))
                {
                    iv = File.ReadAllBytes(pathIv);
                    return;
                }

                // The IV is stored unprotected and read back from the file, so memory holds
                // exactly what later runs will load.
                File.WriteAllBytes(pathIv, GenerateKey(16));
                iv = File.ReadAllBytes(pathIv);
            }

            private void GenerateKey(string path)
            {
                string pathKey = Path.Combine(path, CRYPTOGRAPHY_KEYFILE);
                if (File.Exists(pathKey))
                {
                    key = ProtectedData.Unprotect(File.ReadAllBytes(pathKey), null, scope);
                    return;
                }

                // The new key is protected with DPAPI at LocalMachine scope before it is written,
                // then read back and unprotected along the same path later runs use.
                File.WriteAllBytes(pathKey, ProtectedData.Protect(GenerateKey(32), null, scope));
                key = ProtectedData.Unprotect(File.ReadAllBytes(pathKey), null, scope);
            }
        }



    }
}
