/*
 * Bundles three replaceable functions over a T: one yields a super name, one a primary key, and
 * one a string-to-string map.
 */
using System;
using System.Collections.Generic;

namespace Melvazo.HttpServer.Modules
{
    public class ModelAdaptor<T>
    {
        #region Constructors

        public ModelAdaptor()
        {
            // These defaults return null, null and a new empty dictionary on each call, so no
            // delegate is null before a caller replaces it.
            SuperClass = elt => null;
            PrimaryKey = elt => null;
            Map = elt => new Dictionary<string, string>();
        }

        #endregion

        #region Properties

        public Func<T, string> SuperClass { get; set; }

        public Func<T, string> PrimaryKey { get; set; }

        public Func<T, Dictionary<string, string>> Map { get; set; }

        #endregion

    }
}
