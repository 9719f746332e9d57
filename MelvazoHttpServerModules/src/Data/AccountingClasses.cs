/*
 * Holds accounting document data. AccountingInfo is the header, with identifiers, dates and
 * amounts, plus two lists: Lines, where each entry has a base, tax and VAT rate, and CostLines,
 * where each entry carries name/value Details. AccountingInfoAvailable reports whether a document
 * is available together with its Dbk, FYear and DocNo. AccountingInfoConfig holds the
 * PrePostActive flag and a list of Id/Name cost infos. Every class that owns a list creates it
 * empty in its constructor, so entries can be appended without a null check.
 */
using Melvazo.HttpServer.Modules;
using System;
using System.Collections.Generic;
namespace Melvazo.HttpServer.Modules.Data
{
    class AccountingInfoCostLineDetail
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
    class AccountingInfoCostLine
    {
        public string Account { get; set; }
        /// <summary>
        /// Nullable, so a missing amount stays distinct from an amount of zero.
        /// </summary>
        public double? Amount { get; set; }
        public List<AccountingInfoCostLineDetail> Details { get; set; }
        /// <summary>
        /// Details starts as an empty list rather than null, so lines can be added to straight
        /// away.
        /// </summary>
        public AccountingInfoCostLine()
        {
            Details = new List<AccountingInfoCostLineDetail>();
        }
    }
    class AccountingInfoAvailable
    {
        public bool Available { get; set; }
        public string Dbk { get; set; }
        public string FYear { get; set; }
        /// <summary>
        /// Unlike the nullable amounts, DocNo is a plain int and reads 0 when unset.
        /// </summary>
        public int DocNo { get; set; }
    }
    class AccountingInfoLine
    {
        public string Account { get; set; }
        public double? Amount { get; set; }
        public double? Base { get; set; }
        public double? Tax { get; set; }
        public double? TaxND { get; set; }
        public string VatId { get; set; }
        public string VatNat { get; set; }
        public double? VatRate { get; set; }
    }
    class AccountingInfo
    {
        public string Dbk { get; set; }
        public string FYear { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public int DocNo { get; set; }
        /// <summary>
        /// DocDate is not nullable and holds DateTime.MinValue until set, whereas DueDate and
        /// DiscDate can be null.
        /// </summary>
        public DateTime DocDate { get; set; }
        public DateTime? DueDate { get; set; }
        public string CompanId { get; set; }
        public string CompanName { get; set; }
        public string RemInt { get; set; }
        public string RemExt { get; set; }
        public double? Amount { get; set; }
        public string Currency { get; set; }
        public double? CurrAmount { get; set; }
        public double? DiscAmount { get; set; }
        public double? DiscRate { get; set; }
        public DateTime? DiscDate { get; set; }
        public double? AmountToPay { get; set; }
        public List<AccountingInfoLine> Lines { get; set; }
        public List<AccountingInfoCostLine> CostLines { get; set; }
        /// <summary>
        /// Both lists start empty, so a header with no lines serializes or iterates as empty rather
        /// than null.
        /// </summary>
        public AccountingInfo()
        {
            Lines = new List<AccountingInfoLine>();
            CostLines = new List<AccountingInfoCostLine>();
        }
    }
    class AccountingInfoConfigCostInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Id and Name can only be supplied together here; there is no parameterless constructor.
        /// </summary>
        public AccountingInfoConfigCostInfo(string AId, string AName)
        {
            Id = AId;
            Name = AName;
        }
    }
    class AccountingInfoConfig
    {
        public Boolean PrePostActive { get; set; }
        public List<AccountingInfoConfigCostInfo> CostInfos { get; set; }
        /// <summary>
        /// PrePostActive defaults to false, and CostInfos starts as an empty list.
        /// </summary>
        public AccountingInfoConfig()
        {
            CostInfos = new List<AccountingInfoConfigCostInfo>();
        }
    }
}
