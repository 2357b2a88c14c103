/*
 * Binary resource row whose icon bytes default to an empty array.
 */
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class Resources : XPLiteObject
    {
        public Resources(Session session) : base(session) { }

        public byte[] ResourceIcon { get; set; } = [];
    }
}
