/*
 * Turns the keywords setting into an AIWakeWordPreparedAssets. In plain mode it just resolves the
 * keywords file path. In protected mode it reads a signed, AES-encrypted package and its signature
 * file, checks the RSA signature, then decrypts and writes a plain keywords file under the
 * temporary cache. EncryptKeywordBytes builds the layout that DecryptPackage takes apart, so both
 * depend on PackageMagic, the length constants, Pbkdf2Iterations and BuildKeyMaterial staying the
 * same.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

public static class AIWakeWordProtectedAssetProvider
{
    /// <summary>
    /// The package layout is marker (8 bytes) | salt (16) | IV (16) | ciphertext, so the ciphertext
    /// starts at offset 40.
    /// </summary>
    private static readonly byte[] PackageMagic = Encoding.ASCII.GetBytes("UWKWS001");
    private const int SaltLength = 16;
    private const int IvLength = 16;
    private const int KeyLength = 32;
    private const int Pbkdf2Iterations = 12000;

    /// <summary>
    /// A null config throws ArgumentNullException. In plain mode the keywords path is not checked
    /// for existence. In protected mode, a missing package or signature file surfaces as the
    /// exception from File.ReadAllBytes.
    /// </summary>
    public static AIWakeWordPreparedAssets Prepare(AIWakeWordConfig config, string modelDirectory)
    {
        if (config == null)
        {
            throw new ArgumentNullException("config");
        }

        if (!config.UseProtectedKeywordsFile)
        {
            string plainKeywordsFile = ResolveModelFile(modelDirectory, config.KeywordsFileName);
            return AIWakeWordPreparedAssets.CreatePlain(modelDirectory, plainKeywordsFile);
        }

        string packagePath = ResolveModelFile(modelDirectory, config.ProtectedKeywordsFileName);
        string signaturePath = ResolveModelFile(modelDirectory, config.ProtectedKeywordsSignatureFileName);
        byte[] packageBytes = File.ReadAllBytes(packagePath);
        byte[] signatureBytes = File.ReadAllBytes(signaturePath);

        // The signature is checked before any decryption or disk write, so a package that fails
        // verification leaves nothing in the cache.
        if (!VerifyPackageSignature(packageBytes, signatureBytes))
        {
            throw new InvalidDataException("唤醒词包签名校验失败，文件可能已被篡改。");
        }

        byte[] keywordBytes = DecryptPackage(packageBytes);
        // The folder name comes from the package hash, so identical package bytes always decrypt
        // into the same folder and rewrite the same file.
        string runtimeDirectory = BuildRuntimeDirectory(packageBytes);
        Directory.CreateDirectory(runtimeDirectory);

        string protectedKeywordsFile = Path.Combine(runtimeDirectory, config.KeywordsFileName);
        File.WriteAllBytes(protectedKeywordsFile, keywordBytes);

        return AIWakeWordPreparedAssets.CreateProtected(modelDirectory, protectedKeywordsFile, runtimeDirectory);
    }

    public static string ResolveModelFile(string modelDirectory, string fileName)
    {
        if (Path.IsPathRooted(fileName))
        {
            return fileName;
        }

        return Path.Combine(modelDirectory, fileName);
    }

    /// <summary>
    /// This method does not produce the signature file that Prepare also requires. salt and iv must
    /// hold at least 16 bytes each. For example, 10 keyword bytes pad to one 16-byte block, giving
    /// 8 + 16 + 16 + 16 = 56 bytes.
    /// </summary>
    public static byte[] EncryptKeywordBytes(byte[] keywordBytes, byte[] salt, byte[] iv)
    {
        using (Aes aes = Aes.Create())
        {
            aes.KeySize = 256;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = DeriveKey(salt);
            aes.IV = iv;

            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] encrypted = encryptor.TransformFinalBlock(keywordBytes, 0, keywordBytes.Length);
                byte[] package = new byte[PackageMagic.Length + SaltLength + IvLength + encrypted.Length];

                Buffer.BlockCopy(PackageMagic, 0, package, 0, PackageMagic.Length);
                Buffer.BlockCopy(salt, 0, package, PackageMagic.Length, SaltLength);
                Buffer.BlockCopy(iv, 0, package, PackageMagic.Length + SaltLength, IvLength);
                Buffer.BlockCopy(encrypted, 0, package, PackageMagic.Length + SaltLength + IvLength, encrypted.Length);
                return package;
            }
        }
    }

    /// <summary>
    /// Rebuilds the key from the package's own salt, so it matches the key EncryptKeywordBytes
    /// used. A wrong key or corrupted ciphertext typically makes TransformFinalBlock throw a
    /// CryptographicException when it strips the PKCS7 padding.
    /// </summary>
    private static byte[] DecryptPackage(byte[] packageBytes)
    {
        ValidatePackage(packageBytes);

        byte[] salt = new byte[SaltLength];
        byte[] iv = new byte[IvLength];
        int cipherOffset = PackageMagic.Length + SaltLength + IvLength;
        int cipherLength = packageBytes.Length - cipherOffset;
        byte[] cipherBytes = new byte[cipherLength];

        Buffer.BlockCopy(packageBytes, PackageMagic.Length, salt, 0, SaltLength);
        Buffer.BlockCopy(packageBytes, PackageMagic.Length + SaltLength, iv, 0, IvLength);
        Buffer.BlockCopy(packageBytes, cipherOffset, cipherBytes, 0, cipherLength);

        using (Aes aes = Aes.Create())
        {
            aes.KeySize = 256;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = DeriveKey(salt);
            aes.IV = iv;

            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                return decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
            }
        }
    }

    private static void ValidatePackage(byte[] packageBytes)
    {
        // The header takes 40 bytes and at least one cipher byte must follow, so 41 bytes is the
        // shortest package accepted; null gets the same exception.
        int minLength = PackageMagic.Length + SaltLength + IvLength + 1;
        if (packageBytes == null || packageBytes.Length < minLength)
        {
            throw new InvalidDataException("唤醒词包格式无效。");
        }

        for (int i = 0; i < PackageMagic.Length; i++)
        {
            if (packageBytes[i] != PackageMagic[i])
            {
                throw new InvalidDataException("唤醒词包格式标识无效。");
            }
        }
    }

    /// <summary>
    /// Checks an RSA PKCS#1 v1.5 signature over the SHA-256 hash of the whole package, header
    /// included. Any change to the marker, salt, IV or ciphertext makes it return false.
    /// </summary>
    private static bool VerifyPackageSignature(byte[] packageBytes, byte[] signatureBytes)
    {
        const string publicKeyXml = "<RSAKeyValue><Modulus>nqSPgDPiNugYmDnN2Z+s9PKCdf1w5dPyUqbluhMbBKL0WVxaWOqMs+sehUy4GWEKjN+mYZPuXZb9CbR8fSiML7NkWqQSrfotUzqU+mXmjPoi1SVTv+R9j6k0Fso8zbpfTpgmKeXFQAYFX6j/+E/o9HMNUE0/St60dflq2keDXU4gwht5BU7BbhQyfnktOHSfgZ/U8ue6FP/fl3Tm1OaiRWitYIiJ8gZPfzoWIAPOZyXaGRKKNbTaV76j9QwFz2cToeuapQwrPxiNlZoVR1ilSPTmwHOGwGXe2MlwvJEZ6CsRjILN/4637ujshDYY2RcR0J+t37UsfeV+iHUjJbodXw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        if (string.IsNullOrEmpty(publicKeyXml))
        {
            throw new InvalidOperationException("唤醒词包验签公钥为空，请先用编辑器工具生成受保护唤醒词文件。");
        }

        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
        {
            rsa.FromXmlString(publicKeyXml);
            return rsa.VerifyData(packageBytes, CryptoConfig.MapNameToOID("SHA256"), signatureBytes);
        }
    }

    /// <summary>
    /// Uses PBKDF2 (HMAC-SHA1 with this constructor) over the key material and the package's salt,
    /// with 12000 iterations, yielding the 32 bytes that AES-256 needs.
    /// </summary>
    private static byte[] DeriveKey(byte[] salt)
    {
        using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(BuildKeyMaterial(), salt, Pbkdf2Iterations))
        {
            return derive.GetBytes(KeyLength);
        }
    }

    private static string BuildRuntimeDirectory(byte[] packageBytes)
    {
        using (SHA256 sha256 = SHA256.Create())
        {
            // Only the first 8 hash bytes are used, giving a 16-character hex folder name.
            string digest = ToHex(sha256.ComputeHash(packageBytes), 8);
            return Path.Combine(UnityEngine.Application.temporaryCachePath, "AIWakeWord", "Keywords", digest);
        }
    }

    /// <summary>
    /// Encodes at most count bytes, stopping early for a shorter array; each byte becomes two
    /// lowercase digits, so 0x0A becomes "0a".
    /// </summary>
    private static string ToHex(byte[] bytes, int count)
    {
        StringBuilder sb = new StringBuilder(count * 2);
        for (int i = 0; i < count && i < bytes.Length; i++)
        {
            sb.Append(bytes[i].ToString("x2"));
        }

        return sb.ToString();
    }

    /// <summary>
    /// The PBKDF2 password is the parts joined with '|'. Changing any part, their order or the
    /// separator changes every derived key, and existing packages stop decrypting.
    /// </summary>
    private static string BuildKeyMaterial()
    {
        string[] parts =
        {
            "KEY_MATERIAL_PART_1",
            "KEY_MATERIAL_PART_2",
            "KEY_MATERIAL_PART_3",
            "KEY_MATERIAL_PART_4",
            "KEY_MATERIAL_PART_5"
        };

        return string.Join("|", parts);
    }
}
