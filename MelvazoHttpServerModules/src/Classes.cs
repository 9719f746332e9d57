/*
 * Plain data shapes with no logic. Tree describes one node. TreeJson wraps a labelled root whose
 * children are Tree nodes. SubmitJson carries a success flag with a message, and ComboValue pairs
 * an Id with a Value. Apart from Tree.leaf, SubmitJson.success and TreeJson.children, every member
 * is a string, so unset values stay null.
 */
using System.Collections.Generic;

namespace Melvazo.HttpServer.Modules
{
    class Tree
    {
        public string guid { get; set; }
        public string text { get; set; }
        public string comment { get; set; }
        public string commentUser { get; set; }
        public string status { get; set; }
        public string userstatus { get; set; }
        public string circuitId { get; set; }
        public string companyName { get; set; }
        public string appComment { get; set; }
        public string circuitName { get; set; }
        public string context { get; set; }
        public string focus { get; set; }
        public string iconCls { get; set; }
        /// <summary>
        /// leaf is the only boolean on Tree; an unset node defaults to false.
        /// </summary>
        public bool leaf { get; set; }
        public string mail { get; set; }
        public string filename { get; set; }
        public string filedate { get; set; }
        public string filesize { get; set; }
        public string bcode { get; set; }
        public string currentapplevel { get; set; }
        public string name { get; set; }
        public string nbrUser { get; set; }
        public string nbrDueDays { get; set; }
    }

    class TreeJson
    {
        public string text { get; set; }
        /// <summary>
        /// expanded is a string, unlike Tree.leaf, so callers must supply its textual form.
        /// </summary>
        public string expanded { get; set; }
        public string iconCls { get; set; }
        /// <summary>
        /// children has no initializer and stays null until a list is assigned.
        /// </summary>
        public List<Tree> children { get; set; }
    }

    class SubmitJson
    {
        /// <summary>
        /// success defaults to false, so a result built without setting it reports failure.
        /// </summary>
        public bool success { get; set; }
        public string msg { get; set; }
    }

    class ComboValue
    {
        public string Id { get; set; }
        public string Value { get; set; }
    }
}
