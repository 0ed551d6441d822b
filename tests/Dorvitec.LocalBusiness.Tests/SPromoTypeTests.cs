using System.Data;
using Xunit;

namespace Dorvitec.LocalBusiness.Tests
{
    public class SPromoTypeTests : SPromoFixture
    {
        [Fact]
        public void Type2QuantityTierDiscountsFromTheNthLine()
        {
            new GenericBusiness().UpdateDatabase();
            WriteTypes(2);
            WritePromo(Header("P2", 2), Props("P2"), Table("SPromoExSpType2", "SPromoID,ConditionQuantity:Int32,Surcharge:Decimal,Discount:Decimal",
                new object[] { "P2", 2, 0m, 0.8m }));
            DataTable result = Apply(Detail(Line(1, "G1", 1, 100m), Line(2, "G2", 1, 50m), Line(3, "G3", 2, 30m)));
            // tier 2 reached by 3 lines: lines 2..3 at 0.8 -> 100, 50*0.8=40, 2*30*0.8=48
            Assert.Equal(new[] { 100m, 40m, 48m }, Amounts(result));
        }
    }
}
