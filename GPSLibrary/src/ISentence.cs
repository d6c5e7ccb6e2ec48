/*
 * Exposes one NMEA sentence: its comma-separated words, raw text, type, source and times as Unix
 * seconds.
 */
using System.Runtime.InteropServices;

namespace GPSLibrary
{
    [ComVisible(true)]
    public interface ISentence
    {
        int GetNumberOfWords();
        string GetWord(int index);
        string GetSentence();
        string GetSentenceType();
        string GetSentenceSource();
        long GetLocalTime();
        long GetUTCTime();
    }
}
