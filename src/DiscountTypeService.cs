/*
 * Merges voucher generators and store promotions into one list of discount types, each mapped to a
 * DiscountTypeDto whose id is prefixed "V" or "P" so ids from the two tables stay apart. GetAsync
 * has no query of its own: it runs the full list build, both queries included, and searches the
 * result in memory.
 */
using IposCoreXPO.HQR;
using IposServices.Interfaces;
using IposServices.Models;
using IposServices.Models.InterfaceModels;
using DevExpress.Xpo;

namespace IposServices.Services
{
    public class DiscountTypeService : BaseService, IReadOnlyService<DiscountTypeDto, string, DateListFilter>
    {
        public DiscountTypeService(UnitOfWork unitOfWork) : base(unitOfWork) { }

        public async Task<DiscountTypeDto> GetAsync(string id)
        {
            // The filter is passed as null and GetListAsync never reads it. An id such as "V12"
            // matches voucher generator 12, and "P12" matches promotion 12; any other id throws.
            DiscountTypeDto? discountTypeDto = (await GetListAsync(null)).FirstOrDefault(dt => dt.DiscountTypeId == id);

            if (discountTypeDto == null)
            {
                throw new KeyNotFoundException("Discount type not found.");
            }
            return discountTypeDto;
        }

        public async Task<List<DiscountTypeDto>> GetListAsync(DateListFilter filter)
        {
            List<DiscountTypeDto> voucherGeneratorDtos = await unitOfWork.Query<VoucherGenerators>()
                .Select(vg => new DiscountTypeDto
                {
                    DiscountTypeId = "V" + vg.VoucherGeneratorId,
                    Code = vg.Code,
                    Name = vg.Name,
                    CategoryCode = "VOUCHERGEN-" + vg.CategoryCode,
                    IsEnabled = vg.IsEnabled
                })
                .ToListAsync();

            // Keeps only card-type promotions on store 1 whose end date falls after today minus
            // three months. IsEnabled also needs today within StartDate..EndDate inclusive, so a
            // promotion that ended last week is listed but disabled.
            List<DiscountTypeDto> promotionDtos = await unitOfWork.Query<PromotionStores>()
                .Where(ps => ps.PromotionId.CardTypeId != null
                             && ps.StoreId.StoreId == 1
                             && ps.EndDate > DateTime.Now.Date.AddMonths(-3))
                .Select(ps => new DiscountTypeDto
                {
                    DiscountTypeId = "P" + ps.PromotionId.PromotionId,
                    Code = ps.PromotionId.Code,
                    Name = ps.PromotionId.Name,
                    CategoryCode = "PROMO-" + ps.PromotionId.EffectCategory,
                    IsEnabled = ps.IsEnabled && DateTime.Now.Date >= ps.StartDate && DateTime.Now.Date <= ps.EndDate
                })
                .ToListAsync();

            // Voucher generators come first, so GetAsync's FirstOrDefault prefers them in list
            // order.
            return voucherGeneratorDtos.Concat(promotionDtos).ToList();
        }
    }
}
