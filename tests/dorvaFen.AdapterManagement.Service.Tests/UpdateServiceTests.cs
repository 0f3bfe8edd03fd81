/*
 * Checks that StartDebug loads three plugins. The assembly attribute runs all tests sequentially,
 * because they share the process-wide Trace listeners, the machine certificate store and the one
 * configured ServiceUrl.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace dorvaFen.AdapterManagement.Service.Tests
{
    public class UpdateServiceTests
    {
        [Fact]
        public void StartDebugLoadsTheThreePlugins()
        {
            using (var log = new LogCapture())
            using (var service = new UpdateService())
            {
                service.StartDebug();
                service.Stop();

                Assert.Contains("management service started with 3 plugins", log.Text);
            }
        }
    }
}
