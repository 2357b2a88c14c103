/*
 * Per-client setting row: a name and attribute pair holding either a text value or a linked
 * resource.
 */
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class ClientCustomizations : XPLiteObject
    {
        public ClientCustomizations(Session session) : base(session) { }

        public Clients? ClientId { get; set; }

        public string? CustomizationName { get; set; }

        public string? CustomizationAttribute { get; set; }

        public string? CustomizationValue { get; set; }

        public Resources? ResourceId { get; set; }
    }
}
