/*
 * Plain data holder for one device's report: identifying fields, hardware and Windows details,
 * TPM, and the result of a compatibility check. The check's result has a fail reason and an
 * optional time, which is null when none is recorded.
 */
using System;

namespace GARMEREL.CC.Reporter
{
    internal class c_Report
    {
        public int CustomerID { get; set; }
        public string SchoolName { get; set; }
        public string DomainName { get; set; }
        public string SiteCode { get; set; }
        public string DeviceSerialNumber { get; set; }
        public string PCName { get; set; }
        public string HardwareHash { get; set; }
        public string ManufacturerName { get; set; }
        public string DeviceModel { get; set; }
        public string CPU { get; set; }
        public int CPUCount { get; set; }
        public int CPUCoreCount { get; set; }
        public string RAM { get; set; }
        public string Windows { get; set; }
        public string WindowsVersion { get; set; }
        public string TPM { get; set; }
        public bool CompatCheckPassed { get; set; }
        public string CompatCheckFailReason { get; set; }
        public DateTime? CompatCheckDateTime { get; set; }
    }
}
