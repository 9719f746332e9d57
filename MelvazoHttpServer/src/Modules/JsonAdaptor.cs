/*
 * Builds a JsonEntry from any value of type T by running five replaceable delegates, one per entry
 * field. Callers set only the delegates they need. The defaults give empty strings, no date and an
 * empty dictionary, which JsonEntry.WriteOn then writes as nothing.
 */
namespace Melvazo.HttpServer.Modules
{
    public class JsonAdaptor<T>
    {
        public System.Func<T, string> Key { get; set; }
        public System.Func<T, string> Descriptor { get; set; }
        public System.Func<T, string> Etag { get; set; }
        public System.Func<T, System.Nullable<System.DateTime>> Updated { get; set; }
        public System.Func<T, System.Collections.Generic.Dictionary<string, object>> Specific { get; set; }
        public JsonAdaptor()
        {
            this.Key = elt => "";
            this.Descriptor = elt => "";
            this.Etag = elt => "";
            this.Updated = elt => null;
            this.Specific = elt => new System.Collections.Generic.Dictionary<string, object>();
        }
        public Melvazo.HttpServer.Modules.JsonEntry GenerateEntry(T element)
        {
            // Url is never set here, so generated entries carry no $url until the caller assigns
            // it.
            return new Melvazo.HttpServer.Modules.JsonEntry() { Key = this.Key.Invoke(element), Descriptor = this.Descriptor.Invoke(element), Etag = this.Etag.Invoke(element), Updated = this.Updated.Invoke(element), Specific = this.Specific.Invoke(element) };
        }
    }
}
