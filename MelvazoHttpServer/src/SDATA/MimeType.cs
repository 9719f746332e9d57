namespace HttpServer.SDATA
{
    public sealed class MimeType
    {
        public static readonly MimeType Json = new MimeType("application/json");
        public static readonly MimeType Html = new MimeType("text/html");
        public static readonly MimeType PDF = new MimeType("application/pdf");

        private readonly string name;

        private MimeType(string name)
        {
            this.name = name;
        }

        public override string ToString()
        {
            return name;
        }
    }
}
