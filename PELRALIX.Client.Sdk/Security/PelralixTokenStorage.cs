using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using PELRALIX.Client.Sdk.Hardware;

namespace PELRALIX.Client.Sdk.Security
{
    /// <summary>
    /// [DataContract] JSON dönüşümü ve uygulama koduna göre cihaza bağlı, şifreli yerel kayıt.
    /// Kayıt AES-GCM ile şifrelenir; anahtar HWID ve uygulama kodundan türetilir, bu yüzden başka
    /// bir cihaza taşınan veya değiştirilen kayıt okunamaz.
    /// </summary>
    public static class PelralixTokenStorage
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        public static string SerializeObject<T>(T value)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, value);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>Boş veya geçersiz metin için default(T) döner.</summary>
        public static T DeserializeObject<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return default(T);
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    return (T)serializer.ReadObject(ms);
                }
            }
            catch
            {
                return default(T);
            }
        }

        public static void SaveEncrypted<T>(string uygulamaKodu, T value)
        {
            try
            {
                byte[] plain = Encoding.UTF8.GetBytes(SerializeObject(value));
                byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
                byte[] tag = new byte[TagSize];
                byte[] cipher = new byte[plain.Length];
                using (var aes = new AesGcm(DeriveKey(uygulamaKodu), TagSize))
                {
                    aes.Encrypt(nonce, plain, cipher, tag);
                }

                string path = GetRecordPath(uygulamaKodu);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    fs.Write(nonce, 0, nonce.Length);
                    fs.Write(tag, 0, tag.Length);
                    fs.Write(cipher, 0, cipher.Length);
                }
            }
            catch
            {
            }
        }

        /// <summary>Kayıt yoksa, okunamıyorsa veya değiştirilmişse null (default) döner.</summary>
        public static T LoadDecrypted<T>(string uygulamaKodu)
        {
            try
            {
                string path = GetRecordPath(uygulamaKodu);
                if (!File.Exists(path)) return default(T);

                byte[] data = File.ReadAllBytes(path);
                if (data.Length < NonceSize + TagSize) return default(T);

                byte[] plain = new byte[data.Length - NonceSize - TagSize];
                using (var aes = new AesGcm(DeriveKey(uygulamaKodu), TagSize))
                {
                    aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain);
                }

                return DeserializeObject<T>(Encoding.UTF8.GetString(plain));
            }
            catch
            {
                return default(T);
            }
        }

        public static void Clear(string uygulamaKodu)
        {
            try
            {
                string path = GetRecordPath(uygulamaKodu);
                if (File.Exists(path)) File.Delete(path);
            }
            catch
            {
            }
        }

        private static string GetRecordPath(string uygulamaKodu)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), uygulamaKodu, "token.dat");
        }

        private static byte[] DeriveKey(string uygulamaKodu)
        {
            return SHA256.HashData(Encoding.UTF8.GetBytes("PELRALIX-TOKEN|" + PelralixHwidProvider.GetHwid() + "|" + uygulamaKodu));
        }
    }
}
