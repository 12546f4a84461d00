using System.Threading.Tasks;
using Melmedex.Application.Core;
using Melmedex.Tools.Common;
using Xunit;

namespace Melmedex.Application.Azure.Tests
{
    [Collection("Platform")]
    public class SessionTests
    {
        private PlatformFixture _platform;

        public SessionTests(PlatformFixture platform)
        {
            _platform = platform;
        }

        [Fact]
        public void RegisteredManager_GivesStorageIdOfSessionItCreated()
        {
            var manager = ServiceCollection.Instance.GetService<SessionManager>();
            var session = _platform.NewSession();

            Assert.Equal(session.GetId() + "@east1", manager.GetStorageId(session));
        }
    }
}
