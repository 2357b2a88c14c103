/*
 * Store row; promotions reach stores through PromotionStores.
 */
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class Stores : XPLiteObject
    {
        public Stores(Session session) : base(session) { }

        public int StoreId { get; set; }
    }
}
