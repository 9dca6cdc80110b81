/*
 * Collection of ExportDoseItem values, with all behaviour taken from DosesCollectionBase.
 */
namespace ZalveLix
{
    class ExportDosesCollection : DosesCollectionBase<ExportDoseItem> 
    {
    }
}
