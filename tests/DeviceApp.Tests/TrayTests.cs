using System.Threading;
using Xunit;

namespace DeviceApp.Tests
{
    public class TrayTests
    {
        [Fact]
        public void SecondStartFindsTheFirstInstanceOwner()
        {
            new SystemTrayApp.SingleInstancePipeServer().Start();
            string owner = null;
            for (int i = 0; i < 20 && owner == null; i++)
            {
                owner = SystemTrayApp.SingleInstancePipeClient.TryGetOwnerUser();
                if (owner == null) Thread.Sleep(100);
            }
            Assert.EndsWith("\\" + System.Environment.UserName, owner);
        }
    }
}
