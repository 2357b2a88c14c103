/*
 * Card type row with no columns of its own; promotions reference it.
 */
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class CardTypes : XPLiteObject
    {
        public CardTypes(Session session) : base(session) { }
    }
}
