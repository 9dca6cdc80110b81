/*
 * Outcome of loading a dose file: DoseFileParser sets it, and DoseItem keeps it so that callers can
 * tell a file that could not be read from one whose content is not a valid dose.
 */
namespace ZalveLix
{
    public enum ParsingResult
    {
        NotLoaded,
        Successful,
        Corrupted
    }
}
