/*
 * xUnit tests that call the service through one DevelopmentStack shared by every class in the
 * "development" collection, whose tests xUnit runs one at a time; they check the sample card scan,
 * cancelling by StopAllOperations, and refusing a second call while one runs.
 */
using Xunit;

namespace Kiosk.Tests
{
    [CollectionDefinition("development")]
    public class DevelopmentCollection : ICollectionFixture<DevelopmentStack>
    {
    }

    /// <summary>
    /// The service in development mode, where MelviTecDevelopment simulates the hardware.
    /// </summary>
    [Collection("development")]
    public class DevelopmentTests
    {
        private readonly DevelopmentStack _stack;

        public DevelopmentTests(DevelopmentStack stack)
        {
            _stack = stack;
        }

        [Fact]
        public async Task ScanIdentityCard_ReturnsTheSampleCard()
        {
            var scan = await _stack.Post("Machine/ScanIdentityCard");
            var data = scan.GetProperty("data");
            Assert.Equal("Testescu", data.GetProperty("readInformation").GetProperty("familyName").GetString());
            // The scan must return the sample PNG from the service's Content folder byte for byte.
            var sample = File.ReadAllBytes(Path.Combine(DevelopmentStack.ServiceDir, "Content", "Wikipedia-RomaniaIdentityCard.png"));
            Assert.Equal(sample, data.GetProperty("fileScan").GetProperty("content").GetBytesFromBase64());
        }

        [Fact]
        public async Task StopAllOperations_CancelsARunningCall()
        {
            var running = _stack.Post("Machine/OpenDepositDoor");
            // The pause lets the door call get under way before the stop is sent.
            await Task.Delay(1000);
            await _stack.Client.PostAsync("Machine/StopAllOperations", null);

            // WaitAsync throws TimeoutException after 5 seconds, failing the test if the stop did
            // not end the call.
            var result = await running.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(1, result.GetProperty("status").GetInt32());
        }

        [Fact]
        public async Task SecondCall_IsRefusedWhileOneRuns()
        {
            var running = _stack.Post("Machine/ResetMechanics");
            await Task.Delay(1000);

            var refused = await _stack.Post("Machine/PayWithPos?amount=10&crn=1&currencyCode=946");
            Assert.Equal("Another operation is already in progress.", refused.GetProperty("statusMessage").GetString());

            // Stopping and awaiting the reset leaves the shared stack idle for the next test.
            await _stack.Client.PostAsync("Machine/StopAllOperations", null);
            await running;
        }
    }
}
