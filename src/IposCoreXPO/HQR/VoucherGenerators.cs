/*
 * Voucher generator row; the discount type tests expect each one as a "V"-prefixed entry with a
 * category built from CategoryCode.
 */
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class VoucherGenerators : XPLiteObject
    {
        public VoucherGenerators(Session session) : base(session) { }

        public int VoucherGeneratorId { get; set; }

        public string? Code { get; set; }

        public string? Name { get; set; }

        public string? CategoryCode { get; set; }

        public bool IsEnabled { get; set; }
    }
}
