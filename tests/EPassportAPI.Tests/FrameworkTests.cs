/*
 * Checks that LogConfig logging records the framework's init call. After Dispose, a call must
 * throw EPassportAPIException with NotInitialized and a message naming the library function that
 * refused it.
 */
using System.Collections.Generic;
using Xunit;

namespace EPassportAPI.Tests
{
    public class FrameworkTests
    {
        [Fact]
        public void LogsItsStartAndRefusesCallsAfterDispose()
        {
            List<string> log = new List<string>();
            Framework framework = new Framework(LoggingFlags.LogConfig, log.Add);
            framework.Dispose();

            Assert.Contains(log, message => message.Contains("ePassportAPIFrameworkInit"));
            EPassportAPIException error = Assert.Throws<EPassportAPIException>(() => framework.InitPassiveAuthenticationLocalStorage());
            Assert.Equal(ErrorCode.NotInitialized, error.Error);
            Assert.Contains("ePassportAPIInitPassiveAuthenticationLocalStorage", error.Message);
            // A second Dispose must not throw.
            framework.Dispose();
        }
    }
}
