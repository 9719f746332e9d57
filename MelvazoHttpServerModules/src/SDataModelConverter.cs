/*
 * Turns query names into column names using per-receiver ModelConfigs stored in Configs. A member
 * access "receiver.member" uses the receiver's config, and a bare identifier uses the config named
 * by RootConfigName. An explicit entry in that config's Map wins. Otherwise the name itself is
 * returned if AsColumnName accepts it, and null if it does not or if no config matches. The string
 * overloads accept raw "a.b" or "a" text and follow the same rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using HttpServer.SDATA.SDataQueryLanguage;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Melvazo.HttpServer.Modules
{
    public class SDataModelConverter
    {
        #region Properties

        public string RootConfigName { get; set; }

        /// <summary>
        /// Only the reference is privately settable; entries can still be added through the getter.
        /// </summary>
        public Dictionary<string, ModelConfig> Configs { get; private set; }

        public ModelAdaptor<ModelConfig> Adaptor { get; private set; }

        #endregion

        #region Constructors

        public SDataModelConverter()
        {
            Adaptor = new ModelAdaptor<ModelConfig>();
            Configs = new Dictionary<string, ModelConfig>();
        }

        #endregion

        #region Methods

        /// <summary>
        /// For example, with Configs["Inv"].Map = {"date":"DOCDATE"}, Inv.date gives DOCDATE,
        /// Inv.total gives total, and Inv.total-x gives null. A receiver without a config gives
        /// null.
        /// </summary>
        public string ConvertQueryMemberAccess(SDataQueryMemberAccess expression)
        {
            if (Configs.ContainsKey(expression.Receiver))
            {
                if (Configs[expression.Receiver].Map.ContainsKey(expression.Member))
                {
                    return Configs[expression.Receiver].Map[expression.Member];

                }
                else
                {
                    return AsColumnName(expression.Member);
                }
            }
            return null;
        }

        /// <summary>
        /// Gives null when RootConfigName is unset or has no config; otherwise it maps the
        /// identifier like a member of the root config.
        /// </summary>
        public string ConvertQueryIdentifier(SDataQueryIdentifier expression)
        {
            if (RootConfigName != null && Configs.ContainsKey(RootConfigName))
            {
                if (Configs[RootConfigName].Map.ContainsKey(expression.IdentifierName))
                {
                    return Configs[RootConfigName].Map[expression.IdentifierName];

                }
                else
                {
                    return AsColumnName(expression.IdentifierName);
                }
            }
            return null;
        }

        /// <summary>
        /// Only the first two dot-separated parts are used, so "a.b.c" reads receiver a and member
        /// b. Text without a dot is resolved as an identifier of the root config.
        /// </summary>
        public string ConvertQueryMemberAccess(string expression)
        {
            if (expression.Contains('.'))
            {
                string[] keys = expression.Split(new char[] { '.' });
                string receiver = keys[0];
                string member = keys[1];
                if (Configs.ContainsKey(receiver))
                {
                    if (Configs[receiver].Map.ContainsKey(member))
                    {
                        return Configs[receiver].Map[member];

                    }
                    else
                    {
                        return AsColumnName(member);
                    }
                }
            }
            else
            {
                return ConvertQueryIdentifier(expression);
            }
            // Reached only when the text has a dot but its receiver has no config.
            return null;
        }

        /// <summary>
        /// Same lookup as the SDataQueryIdentifier overload, but on raw text.
        /// </summary>
        public string ConvertQueryIdentifier(string expression)
        {
            if (RootConfigName != null && Configs.ContainsKey(RootConfigName))
            {
                if (Configs[RootConfigName].Map.ContainsKey(expression))
                {
                    return Configs[RootConfigName].Map[expression];

                }
                else
                {
                    return AsColumnName(expression);
                }
            }
            return null;
        }

        /// <summary>
        /// Accepts only non-empty names made of letters, digits and underscores that do not start
        /// with a digit. For example "doc_no" and "_x" pass, while "2nd" and "doc-no" give null.
        /// char.IsLetterOrDigit also accepts non-ASCII letters.
        /// </summary>
        private static string AsColumnName(string name)
        {
            if (string.IsNullOrEmpty(name) || char.IsDigit(name[0]) || !name.All(c => char.IsLetterOrDigit(c) || c == '_'))
            {
                return null;
            }
            return name;
        }

        #endregion
    }
}
