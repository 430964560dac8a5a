using Torvoza.Kingshop.Commons;
using Xunit;

namespace Kingshop.Tests
{
    // ApiFactory (001): a platform with no class of its own for a job gets the central hub's class when
    // CommonExtend.Utils.CentralParameterList marks it joined and flags that job. The factory first reads the ERP
    // database (shop status, options), so this checks the entry that it reads for a KuaiShou (39) shop.
    public class FactoryTests
    {
        [Fact]
        public void KuaiShouJobsGoToTheCentralHub()
        {
            CentralParameterAttribute kuaishou = CommonExtend.Utils.CentralParameterList[(int)EPlatform.KuaiShou];

            Assert.Equal("kuaishou", kuaishou.PlatformCode);
            Assert.True(kuaishou.IsJoinCentral && kuaishou.IsOrder && kuaishou.IsGoods && kuaishou.IsStock && kuaishou.IsDelivery && kuaishou.IsRefund && kuaishou.IsRefundStatus);
        }
    }
}
