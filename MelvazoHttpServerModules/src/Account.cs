/*
 * Plain holder of three settable strings: Code, Nom and Aistitle.
 */
namespace Melvazo.HttpServer.Modules
{
    public class Account
    {
        public string Code { get; set; }
        public string Nom { get; set; }
        public string Aistitle { get; set; }
    }
}
