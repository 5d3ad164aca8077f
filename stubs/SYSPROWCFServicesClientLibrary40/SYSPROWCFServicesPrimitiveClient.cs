// Stands in for SYSPRO's WCF client library and the SYSPRO server behind it, in process:
// it logs on and off, and posts the sales order import (SORTOI) and custom form (COMTFM) business objects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace SYSPROWCFServicesClientLibrary40
{
    public enum SYSPROWCFBinding
    {
        Soap11
    }

    public class SYSPROWCFServicesPrimitiveClient
    {
        // Shared by every client in the process, as the server's data would be
        private static readonly HashSet<string> SalesOrders = new HashSet<string>();
        private static readonly HashSet<string> Sessions = new HashSet<string>();
        private static int lastSalesOrder;

        public SYSPROWCFServicesPrimitiveClient(string baseAddress, SYSPROWCFBinding binding)
        {
        }

        // Errors of a business object come back in its results, not as exceptions
        public bool ThrowExceptions { get; set; }

        public string Logon(string operatorName, string operatorPassword, string companyKey, string companyPassword)
        {
            var userId = Guid.NewGuid().ToString("N");
            Sessions.Add(userId);
            return userId;
        }

        public void Logoff(string userId)
        {
            Sessions.Remove(userId);
        }

        // Nothing to release: the stand-in has no connection
        public void Close()
        {
        }

        public string TransactionPost(string userId, string businessObject, string parameters, string xmlIn)
        {
            if (!Sessions.Contains(userId))
            {
                throw new InvalidOperationException("User " + userId + " is not logged on.");
            }
            var doc = XDocument.Parse(xmlIn);
            if (businessObject == "SORTOI")
            {
                return new XElement("SalesOrders",
                    from header in doc.Descendants("OrderHeader")
                    select new XElement("Order",
                        new XElement("CustomerPoNumber", (string)header.Element("CustomerPoNumber")),
                        string.IsNullOrEmpty((string)header.Element("Customer"))
                            ? new XElement("ErrorDescription", "Customer is missing")
                            : new XElement("SalesOrder", CreateSalesOrder()))).ToString();
            }
            if (businessObject == "COMTFM")
            {
                var items = doc.Descendants("Item").ToList();
                var valid = items.Count(item => SalesOrders.Contains((string)item.Element("Key")?.Element("KeyFields")?.Element("SalesOrder")));
                return new XElement("PostCustomForm",
                    new XElement("RecordsProcessed", valid),
                    new XElement("RecordsInvalid", items.Count - valid)).ToString();
            }
            throw new NotSupportedException("Business object " + businessObject + " is not available.");
        }

        private static string CreateSalesOrder()
        {
            var salesOrder = (++lastSalesOrder).ToString("D6");
            SalesOrders.Add(salesOrder);
            return salesOrder;
        }
    }
}
