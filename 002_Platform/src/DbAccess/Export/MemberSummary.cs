/*
 * Carries one summary row per pack member, with its name, resolution, import date and total sum
 * insured.
 */
using Risk.Platform.Logic;
using System;

namespace Risk.Platform.DbAccess.Export
{
    public class MemberSummary
    {
        public string Name { get; set; }
        public EnumResolution Resolution { get; set; }
        /// <summary>
        /// This is held as text rather than as a number.
        /// </summary>
        public string RowCount { get; set; }
        public DateTime ImportDate { get; set; }
        public decimal TotalSumInsured { get; set; }
    }
}
