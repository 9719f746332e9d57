/*
 * Plain data holders: a Mails value carries a recipient, language and URL plus invoices grouped
 * into lists under string keys, while each Invoice carries one document's location, identifiers
 * and period fields.
 */
using SimpleHttpServer;
using System.Collections.Generic;

namespace Melvazo.HttpServer
{
    class Mails
    {
        public string To { get; set; }
        public string Lang { get; set; }
        public string GlobalUrl { get; set; }
        /// <summary>
        /// Starts as an empty dictionary rather than null, so callers can add keys straight away.
        /// </summary>
        public Dictionary<string, List<Invoice>> Invoices = new Dictionary<string, List<Invoice>>();
    }

    class Invoice
    {
        public string Url { get; set; }
        public string DocId { get; set; }
        public string Cid { get; set; }
        public string FileName { get; set; }
        public string CircuitName { get; set; }
        public string PathFolder { get; set; }
        public bool IsNew { get; set; }
        public string Backup { get; set; }
        public string Dbk { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public int Docno { get; set; }
    }
}
