/*
 * Defines the import kinds and report kinds; ImportType adds a None value of zero as its default.
 */
namespace RaltaBex
{
    public enum ImportType
    {
        None = 0,
        Standard,
        Management,
        Excel,
        UOD
    }

    public static class Common
    {
        public enum ReportType
        {
            Standard,
            Management,
            Excel,
            UpdatesOnDemand
        }

    }
}
