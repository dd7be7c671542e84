/*
 * Talks to the CMS over HTTP and derives the identifiers it sends. Machine status and fill status
 * are posted as snake_case JSON to endpoints under the configured base URL. Both carry a machine
 * code, which is a SHA-256 hash of two hardware IDs. The status also carries the local IP address
 * encrypted with AES under the configured key and IV. Key, IV and JSON options are fixed at
 * construction and shared by every call.
 */
using HardwareAccess.Exceptions;
using MelriNo.DataTransfer;
using MelriNo.DataTransfer.Enum;
using MelriNo.Utility;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelriNo.Services
{
    public class CmsInteractionService
    {
        private readonly JsonSerializerOptions _serializerOptions;
        private readonly MachineSettings _settings;
        /// <summary>
        /// Defaults for EncryptToBase64, read once from CmsSettings in the constructor.
        /// </summary>
        private readonly string _encrKey;
        private readonly string _encrIV;
        private readonly SHA256 _sha256 = SHA256.Create();

        public CmsInteractionService(MachineSettings settings)
        {
            _settings = settings;
            _encrKey = _settings.CmsSettings.Key;
            _encrIV = _settings.CmsSettings.IV;

            // Property names become lower snake_case, so MachineCode is sent as machine_code.
            _serializerOptions = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };

            // Enums are written as camelCase names, for example FillStatus.Almost as "almost"; the
            // true argument still lets integers be read.
            _serializerOptions.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true));
        }

        public async Task SendMachineStatus()
        {
            MachineStatus machineStatus = GetMachineStatus();

            using (HttpClient client = new HttpClient())
            {
                string requestBody = JsonSerializer.Serialize(machineStatus, _serializerOptions);

                // The base URL is concatenated as is, so "machine-code" forms its own path segment
                // only if the URL ends with a separator.
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, _settings.CmsSettings.ApiBaseUrl + "machine-code")
                {
                    Content = new StringContent(requestBody, Encoding.UTF8, "application/json")
                };

                HttpResponseMessage response = await client.SendAsync(request);

                // A non-success status throws HttpRequestException, which lets the Hangfire job
                // retry.
                response.EnsureSuccessStatusCode();
            }
        }

        public MachineStatus GetMachineStatus()
        {
            // The address of the interface on the default route is encrypted with the configured
            // key and IV to form SenderHash.
            IPAddress ipAddress = IpAddressUtility.GetLocalIpForDefaultRouteInterface();

            return new MachineStatus
            {
                SenderHash = EncryptToBase64(ipAddress.ToString()),
                MachineCode = GenerateMachineCode()
            };
        }

        public async Task SendFillStatus(FillStatus fillStatus)
        {
            // Serialized as fill_status and machine_code through the naming policy.
            var jsonBody = new
            {
                fillStatus = fillStatus,
                machineCode = GenerateMachineCode()
            };

            using (HttpClient client = new HttpClient())
            {
                string requestBody = JsonSerializer.Serialize(jsonBody, _serializerOptions);

                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, _settings.CmsSettings.ApiBaseUrl + "notifications")
                {
                    Content = new StringContent(requestBody, Encoding.UTF8, "application/json")
                };

                HttpResponseMessage response = await client.SendAsync(request);

                try
                {
                    response.EnsureSuccessStatusCode();
                }
                catch (HttpRequestException)
                {
                    // Reads the response body so the CMS error text reaches the caller inside the
                    // exception message.
                    string responseError = await response.Content.ReadAsStringAsync();
                    throw new SoftwareOperationException($"Request to CMS failed with status {response.StatusCode}: {responseError}");
                }
            }
        }

        public string GenerateMachineCode()
        {
            // The code depends only on these two IDs, so the same IDs always give the same code.
            // The 32-byte SHA-256 digest always encodes to 44 base64 characters.
            string mbSerialNum = MachineIdentificationUtility.GetMotherboardSerialNumber();
            string processorId = MachineIdentificationUtility.GetProcessorId();

            // Concatenate IDs and convert to bytes
            string concatenatedIds = mbSerialNum + processorId;
            // ASCII encoding replaces any non-ASCII character with '?'.
            byte[] bytesToEncrypt = Encoding.ASCII.GetBytes(concatenatedIds);

            // Compute and return hash
            return Convert.ToBase64String(_sha256.ComputeHash(bytesToEncrypt));
        }

        public string EncryptToBase64(string plainText, string? key = null, string? iv = null)
        {
            // A null key or IV falls back to the values from CmsSettings.
            key ??= _encrKey;
            iv ??= _encrIV;

            using (Aes aes = Aes.Create())
            {
                // The key's UTF-8 bytes must total 16, 24 or 32 and the IV's 16; otherwise the Aes
                // setter throws CryptographicException.
                aes.Key = Encoding.UTF8.GetBytes(key);
                aes.IV = Encoding.UTF8.GetBytes(iv);

                // Same as default
                aes.Mode = CipherMode.CBC;

                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                        {
                            // Disposing the writer disposes the CryptoStream, which writes the
                            // final PKCS7-padded block, and ToArray still works on the closed
                            // MemoryStream. A 12-character ASCII string fills 12 bytes, is padded
                            // to 16, and encodes to 24 base64 characters.
                            using (StreamWriter sw = new StreamWriter(cs))
                            {
                                sw.Write(plainText);
                            }
                            ms.Flush();

                            return Convert.ToBase64String(ms.ToArray());
                        }
                    }
                }
            }
        }
    }
}
