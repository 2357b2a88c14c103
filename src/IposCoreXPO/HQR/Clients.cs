/*
 * Client row whose Code is what callers pass to pick a client.
 */
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class Clients : XPLiteObject
    {
        public Clients(Session session) : base(session) { }

        public string? Code { get; set; }
    }
}
