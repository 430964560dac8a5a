using Xunit;

namespace Kingshop.Tests
{
    // Dal (002): the size columns S1..SN that the stock and order T-SQL is built from.
    public class DalTests
    {
        [Fact]
        public void SizeColumnListsNameEverySize()
        {
            Assert.Equal("ISNULL(A.S1,0)+ISNULL(A.S2,0)+ISNULL(A.S3,0)", Kingshop.Dal.Tool.GetPlusSizeString(3, "A."));
            Assert.Equal("SUM(0+ISNULL(A.S1,0)+ISNULL(A.S2,0))", Kingshop.Dal.Tool.GetSumSizeString(2, "A."));
            Assert.Equal("A.S1 AS S1,A.S2 AS S2", Kingshop.Dal.Tool.GetListSizeString(2, "A.", true));
            Assert.Equal("-SUM(B.S1),-SUM(B.S2)", Kingshop.Dal.Tool.GetListSizeString(2, "B.", false, true, false));
            Assert.Equal("X(S1), X(S2), X(S3)", Kingshop.Dal.Tool.GetSizeStr(s => "X(" + s + ")", 3));
        }
    }
}
