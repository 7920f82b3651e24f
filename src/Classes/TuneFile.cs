namespace BelsaNor.Classes
{
    /// <summary>
    /// One entry of a TuneCatalog's "tunes" array.
    /// </summary>
    public class TuneFile
    {
    }
}
