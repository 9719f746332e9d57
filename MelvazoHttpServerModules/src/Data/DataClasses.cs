/*
 * Three plain holders: Compan pairs cname with mail, User pairs Pcid with eMail, and InfoDocUser
 * attaches Status, Level and Comment strings to a Pcid.
 */
using Melvazo.HttpServer.Modules;

namespace Melvazo.HttpServer.Modules.Data
{
    class Compan
    {
        public string cname { get; set; }
        public string mail { get; set; }
    }

    class User
    {
        public string Pcid { get; set; }
        public string eMail { get; set; }
    }

    class InfoDocUser
    {
        public string Pcid { get; set; }
        public string Status { get; set; }
        public string Level { get; set; }
        public string Comment { get; set; }
    }
}
