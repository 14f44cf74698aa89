// Stand-in for iikoFront's API (Resto.Front.Api): not served by any registry; written from the plugin's calls.
using System;
using System.Xml.Linq;

namespace Resto.Front.Api.Data.Cheques
{
    public class BillCheque { public XElement AfterFooter { get; set; } }

    public class ChequeTask
    {
        public Guid? OrderId { get; set; }
        public decimal Sum { get; set; }
    }
}
