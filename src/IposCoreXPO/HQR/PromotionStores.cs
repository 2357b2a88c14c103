/*
 * Ties a promotion to one store for a start-to-end date range, with its own enabled flag.
 */
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class PromotionStores : XPLiteObject
    {
        public PromotionStores(Session session) : base(session) { }

        public Promotions? PromotionId { get; set; }

        public Stores? StoreId { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        public bool IsEnabled { get; set; }
    }
}
