/*
 * Exposes a group of sentences sharing one timestamp, with that time as Unix seconds.
 */
using System.Runtime.InteropServices;

namespace GPSLibrary
{
    [ComVisible(true)]
    public interface ISentenceBundle
    {
        int GetNumberOfSentences();
        ISentence GetSentence(int index);
        long GetBundleUTCTime();
        long GetBundleLocalTime();
    }
}
