/*
 * Checks which voucher generators and promotions the discount type service lists and how it marks
 * them. The constructor seeds two generators and seven promotions, each differing from the running
 * one in a single condition: age, card link, store, start date or enabled flag. The tests expect
 * the list and GetAsync to agree on which ids exist.
 */
using DevExpress.Xpo;
using IposCoreXPO.HQR;
using IposServices.Services;

namespace IposServices.Tests
{
    public class DiscountTypeServiceTests
    {
        private readonly UnitOfWork unitOfWork = new();
        private readonly DiscountTypeService service;

        public DiscountTypeServiceTests()
        {
            new VoucherGenerators(unitOfWork) { VoucherGeneratorId = 1, Code = "GV", Name = "Gift voucher", CategoryCode = "GIFT", IsEnabled = true };
            new VoucherGenerators(unitOfWork) { VoucherGeneratorId = 2, Code = "OLD", Name = "Old voucher", CategoryCode = "GIFT" };

            var card = new CardTypes(unitOfWork);
            var store1 = new Stores(unitOfWork) { StoreId = 1 };
            var store2 = new Stores(unitOfWork) { StoreId = 2 };
            DateTime today = DateTime.Now.Date;

            // Dates are relative to today, so each case keeps its meaning whenever the tests run.
            AddPromotion(10, card, store1, today.AddDays(-1), today.AddDays(1), true);                   // running
            AddPromotion(11, card, store1, today.AddMonths(-2), today.AddMonths(-1), true);              // ended a month ago
            // Ends one day before the three-month mark, while 11 ended only one month ago; the
            // expected list keeps 11 and drops 12, so the cutoff lies between them.
            AddPromotion(12, card, store1, today.AddMonths(-6), today.AddMonths(-3).AddDays(-1), true);  // ended over three months ago
            AddPromotion(13, null, store1, today.AddDays(-1), today.AddDays(1), true);                   // not card-linked
            AddPromotion(14, card, store2, today.AddDays(-1), today.AddDays(1), true);                   // another store
            AddPromotion(15, card, store1, today.AddDays(1), today.AddDays(10), true);                   // not started yet
            AddPromotion(16, card, store1, today.AddDays(-1), today.AddDays(1), false);                  // switched off

            service = new DiscountTypeService(unitOfWork);
        }

        private void AddPromotion(int id, CardTypes? card, Stores store, DateTime start, DateTime end, bool enabled)
        {
            var promotion = new Promotions(unitOfWork) { PromotionId = id, CardTypeId = card, Code = "PR" + id, Name = "Promotion " + id, EffectCategory = "DISC" };
            new PromotionStores(unitOfWork) { PromotionId = promotion, StoreId = store, StartDate = start, EndDate = end, IsEnabled = enabled };
        }

        [Fact]
        public async Task GetListAsync_ListsVoucherGeneratorsThenCurrentCardPromotionsOfStoreOne()
        {
            var list = await service.GetListAsync(new());

            // Generators come first, then promotions in the order added; 12, 13 and 14 are
            // dropped, while 15 and 16 stay listed.
            Assert.Equal(new[] { "V1", "V2", "P10", "P11", "P15", "P16" }, list.Select(dt => dt.DiscountTypeId));
            // Only running, enabled entries count as enabled: 11 has ended, 15 has not begun, 16
            // is switched off, and generator 2 never set IsEnabled.
            Assert.Equal(new[] { true, false, true, false, false, false }, list.Select(dt => dt.IsEnabled));
            // Category codes carry a source prefix: VOUCHERGEN- before a generator's CategoryCode,
            // PROMO- before a promotion's EffectCategory.
            Assert.Equal("VOUCHERGEN-GIFT", list[0].CategoryCode);
            Assert.Equal("PROMO-DISC", list[2].CategoryCode);
            Assert.Equal("PR10", list[2].Code);
        }

        [Fact]
        public async Task GetAsync_FindsOneIdAndRejectsAnUnknownOne()
        {
            Assert.Equal("Promotion 11", (await service.GetAsync("P11")).Name);
            // P12 is left out of the list, and GetAsync throws for it rather than returning it.
            await Assert.ThrowsAsync<KeyNotFoundException>(() => service.GetAsync("P12"));
        }
    }
}
