// Stand-in do DPAPI do Windows (System.Security.Cryptography.ProtectedData), que o .NET so tem no
// Windows: sela os bytes com AES-GCM e uma chave que so esta maquina guarda (criada na primeira vez,
// legivel so pelo dono), e recusa abrir o que nao selou.
namespace System.Security.Cryptography
{
    public enum DataProtectionScope { LocalMachine = 1 }

    public static class ProtectedData
    {
        private static readonly string ArquivoChave = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ProtectedData", "machine.key");

        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            byte[] nonce = RandomNumberGenerator.GetBytes(12), tag = new byte[16], cifrado = new byte[userData.Length];
            using var aes = new AesGcm(ChaveDaMaquina(), 16);
            aes.Encrypt(nonce, userData, cifrado, tag, optionalEntropy);
            return [.. nonce, .. tag, .. cifrado];
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData.Length < 28)
                throw new CryptographicException("Dados protegidos invalidos.");
            byte[] aberto = new byte[encryptedData.Length - 28];
            using var aes = new AesGcm(ChaveDaMaquina(), 16);
            aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), aberto, optionalEntropy);
            return aberto;
        }

        private static byte[] ChaveDaMaquina()
        {
            if (!File.Exists(ArquivoChave))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ArquivoChave));
                File.WriteAllBytes(ArquivoChave, RandomNumberGenerator.GetBytes(32));
                File.SetUnixFileMode(ArquivoChave, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            return File.ReadAllBytes(ArquivoChave);
        }
    }
}
