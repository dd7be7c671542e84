/*
 * Tests the service's own endpoints on the shared production stack: the API key check, AES-CBC
 * encryption of an IPv4 address, messages to the CMS program (seen through its log), the recurring
 * status job and error codes. Decrypt reverses the service's encryption with the same key and IV,
 * so any mismatch shows up as wrong text or a padding failure.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Kiosk.Tests
{
    [CollectionDefinition("production")]
    public class ProductionCollection : ICollectionFixture<ProductionStack>
    {
    }

    /// <summary>
    /// The service's own jobs: identification, encryption, the CMS and the error mapping.
    /// </summary>
    [Collection("production")]
    public class ServiceTests
    {
        /// <summary>
        /// Both strings are used as UTF-8 bytes: 32 for the key, which means AES-256, and 16 for
        /// the IV, one AES block.
        /// </summary>
        private const string Key = "0123456789abcdef0123456789abcdef";
        private const string IV = "abcdef9876543210";
        private readonly ProductionStack _stack;

        public ServiceTests(ProductionStack stack)
        {
            _stack = stack;
        }

        private static string Decrypt(string base64)
        {
            using var aes = Aes.Create();
            aes.Key = Encoding.UTF8.GetBytes(Key);
            aes.IV = Encoding.UTF8.GetBytes(IV);
            // DecryptCbc removes PKCS7 padding by default.
            return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(base64), aes.IV));
        }

        [Fact]
        public async Task MachineCode_NeedsTheApiKey()
        {
            // A client without the X-Api-Key header must get 401.
            using var anonymous = new HttpClient();
            var refused = await anonymous.GetAsync(new Uri(_stack.Client.BaseAddress, "Machine/MachineCode"));
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);

            var code = JsonDocument.Parse(await _stack.Client.GetStringAsync("Machine/MachineCode")).RootElement;
            Assert.True(code.TryGetProperty("motherboardSerialNumber", out _));
            // The processor id must be exactly sixteen uppercase hex digits.
            Assert.Matches("^[0-9A-F]{16}$", code.GetProperty("processorId").GetString());
        }

        [Fact]
        public async Task TestMethod_EncryptsTheAddress()
        {
            foreach (var address in new[] { "192.168.10.20", "10.0.0.1" })
            {
                var response = await _stack.Client.PostAsync($"Debug/TestMethod?ipAddress={address}", null);
                Assert.Equal(address, Decrypt(await response.Content.ReadAsStringAsync()));
            }
        }

        [Fact]
        public async Task SendFillStatus_ReachesTheCms()
        {
            // The fill status is sent to the CMS in lowercase along with the machine code. An
            // unknown value must be refused.
            var accepted = await _stack.Client.PostAsync("Debug/SendFillStatus?fillStatus=Almost", null);
            Assert.True(accepted.IsSuccessStatusCode);
            Assert.Matches("notifications \\{\"fill_status\":\"almost\",\"machine_code\":\"[^\"]+\"\\}", _stack.CmsLog());

            var refused = await _stack.Client.PostAsync("Debug/SendFillStatus?fillStatus=Unknown", null);
            Assert.False(refused.IsSuccessStatusCode);
        }

        [Fact]
        public void StatusJob_SendsTheMachineCode()
        {
            // ProductionStack sets the status cron to every minute, so a 150 s wait covers more
            // than two runs.
            Repo.WaitFor(() => _stack.CmsLog().Contains("machine-code "), 150, "the recurring status job");
            var line = _stack.CmsLog().Split('\n').First(l => l.StartsWith("machine-code "));
            var body = JsonDocument.Parse(line.Substring("machine-code ".Length)).RootElement;

            // The default route's interface, read from the kernel's routing table.
            var defaultInterface = File.ReadLines("/proc/net/route").Skip(1).Select(l => l.Split('\t'))
                .First(columns => columns[1] == "00000000")[0];
            // The first IPv4 address of the default route's interface is what the service must
            // have encrypted as sender_hash.
            var address = NetworkInterface.GetAllNetworkInterfaces().First(n => n.Name == defaultInterface)
                .GetIPProperties().UnicastAddresses.First(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Address;
            Assert.Equal(address.ToString(), Decrypt(body.GetProperty("sender_hash").GetString()));
            Assert.NotEmpty(body.GetProperty("machine_code").GetString());
        }

        [Fact]
        public async Task Operations_MapTheirErrorsToCodes()
        {
            // A .txt upload fails validation with errorCode 400 and status 1.
            var text = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 1 }), "file", "notes.txt" } };
            var validation = await _stack.Post("Machine/PrintDocument", text);
            Assert.Equal(400, validation.GetProperty("errorCode").GetInt32());
            Assert.Equal(1, validation.GetProperty("status").GetInt32());

            // A depth of 90 makes the deposit count as full, errorCode 1.
            _stack.SetBoard(depth: 90);
            var full = await _stack.Post("Machine/PrintAndDeposit", Pdf());
            Assert.Equal(1, full.GetProperty("errorCode").GetInt32());
            Assert.Equal("Cannot print document because document deposit is full.", full.GetProperty("statusMessage").GetString());

            _stack.SetBoard();
            // With the state reset, printing gets as far as the licence and fails with errorCode
            // 500.
            var licence = await _stack.Post("Machine/PrintDocument", Pdf());
            Assert.Equal(500, licence.GetProperty("errorCode").GetInt32());
            Assert.Contains("licence", licence.GetProperty("statusMessage").GetString());
        }

        /// <summary>
        /// The smallest body with a PDF header and end marker, sent as letter.pdf.
        /// </summary>
        public static MultipartFormDataContent Pdf() =>
            new() { { new ByteArrayContent(Encoding.ASCII.GetBytes("%PDF-1.4\n%%EOF\n")), "file", "letter.pdf" } };
    }
}
