/*
 * Store parameter row keyed by name plus an optional attribute that tells rows of one name apart.
 */
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class StoreSetup : XPLiteObject
    {
        public StoreSetup(Session session) : base(session) { }

        public string? ParameterName { get; set; }

        public string? ParameterAttribute { get; set; }

        public string? ParameterValue { get; set; }
    }
}
