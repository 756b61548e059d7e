using CrosshairOverlay.App.Services;
using Xunit;

namespace CrosshairOverlay.Tests
{
    public class LicenseServiceTests
    {
        // Body ABCD-EFGH-JKMN-PQRS: charset positions 8..23 sum to 248, and 248 mod 31 = 0, the charset's "2".
        private const string ValidKey = "CROSH-ABCD-EFGH-JKMN-PQRS-2";

        [Fact]
        public void KeyWithDocumentedChecksumIsAccepted()
        {
            var service = new LicenseService();

            Assert.True(service.ValidateActivationKey(ValidKey));
            Assert.True(service.ValidateActivationKey("  " + ValidKey.ToLowerInvariant() + " "));
        }

        [Theory]
        [InlineData("CROSH-ABCD-EFGH-JKMN-PQRS-3")] // checksum one position off
        [InlineData("CROSH-0BCD-EFGH-JKMN-PQRS-R")] // ambiguous 0; R is what the sum gives with IndexOf('0') = -1
        [InlineData("CRASH-ABCD-EFGH-JKMN-PQRS-2")] // wrong prefix
        public void MalformedKeyIsRefused(string key)
        {
            Assert.False(new LicenseService().ValidateActivationKey(key));
        }
    }
}
