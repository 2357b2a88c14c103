/*
 * Promotion row; the discount type tests expect its EffectCategory in the category code, and no
 * entry when CardTypeId is null.
 */
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class Promotions : XPLiteObject
    {
        public Promotions(Session session) : base(session) { }

        public int PromotionId { get; set; }

        public CardTypes? CardTypeId { get; set; }

        public string? Code { get; set; }

        public string? Name { get; set; }

        public string? EffectCategory { get; set; }
    }
}
