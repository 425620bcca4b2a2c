namespace BRIVAZA
{
    /// <summary>
    /// The warranty values kept under the Warranty registry key, as
    /// Utilities.GetWarrantyDateString maps them to value names.
    /// </summary>
    internal enum WarrantyCategory
    {
        WSD,
        WED,
        CED,
        BOD,
        HSD,
        HED,
        SSD,
        SED,
        LastCheck,
        HPEWS_Status,
        WSD_Check,
        WSD_Source
    }
}
