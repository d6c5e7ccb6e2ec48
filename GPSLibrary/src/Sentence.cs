using System;
using System.Runtime.InteropServices;

namespace GPSLibrary
{
    /// <summary>
    /// This class represents the most basic type within Library  - it represents an NMEA sentence. NMEA sentences exist in many forms and as such,
    /// they should distill down to this base class without fault. Note that a sentence doesn't know if it has any extensions attached to it at first.
    /// </summary>
    [ComVisible(true)]
    public class Sentence : ISentence
    {
        /// <summary>
        /// Wraps one NMEA line and splits it into comma-separated words, dropping everything after
        /// '*'.
        /// </summary>
        private string _sentence = "";
        private readonly string[] _words = null;
        private string _source = "";
        private string _type = "";
        /// <summary>
        /// Example field values: the sentence-taking constructor always overwrites this, with
        /// MinValue when no time can be parsed.
        /// </summary>
        private DateTime _utc_time = DateTime.Now.ToUniversalTime();

        public Sentence()
        {
        }

        /// <summary>
        /// Constructor that takes a raw NMEA sentence.
        /// </summary>
        /// <param name="sentence">An NMEA sentence, e.g. $GPGSA,A,3,...*</param>
        public Sentence(string sentence)
        {
            _sentence = sentence;
            // Word zero is the talker and type field, for example "$GPGGA"; the checksum part is
            // removed first so the last word is clean.
            _words = _sentence.Split('*')[0].Split(',');
            string initial_word = _words[0];
            // A first word shorter than three characters throws here; GPSDevice only builds
            // sentences that passed the checksum.
            _type = initial_word.Substring(3);
            // Example: "$GPGGA" gives source "GP" and type "GGA".
            _source = initial_word.Substring(1, 2);

            // For Zeus, NTMEA sentences are special, having form :- 
            // $GPNTM,EBD,1008*XX
            // $GPNTM,CFG,1008*XX
            
            if (!DateTime.TryParseExact(_words[1],
                                        "HHmmss.ff",
                                        new System.Globalization.CultureInfo("en-US"),
                                        System.Globalization.DateTimeStyles.AssumeUniversal,
                                        out _utc_time))
            {
                // MinValue makes GPSDevice close the current group and start a new one with this
                // sentence.
                _utc_time = DateTime.MinValue;
            } 
            else 
                _utc_time = _utc_time.ToUniversalTime();            
        }

        /// <summary>
        /// Gets the raw sentence
        /// </summary>
        [ComVisible(true)]
        public string GetSentence()
        {
            return _sentence;
        }

        /// <summary>
        /// Gets the NMEA source, e.g. GN, GP etc
        /// </summary>
        [ComVisible(true)]
        public string GetSentenceSource()
        {
            return _source;
        }

        /// <summary>
        /// Gets the number of sentence words
        /// </summary>
        [ComVisible(true)]
        public int GetNumberOfWords()
        {
            return _words.Length;
        }

        /// <summary>
        /// Gets the word at the given index (corresponds to the comma separated values within the sentence
        /// </summary>
        /// <param name="index">Index of the element</param>
        /// <returns>A string representing the element value or empty string if it is not available</returns>
        [ComVisible(true)]
        public string GetWord(int index)
        {
            // Out-of-range indexes give an empty string instead of throwing, which COM callers
            // rely on.
            if (index >= _words.Length) return "";
            if (index < 0) return "";
            return _words[index];
        }

        /// <summary>
        /// Gets the type of the sentence - GSA, GSV, GGA, RMC etc.
        /// </summary>
        [ComVisible(true)]
        public string GetSentenceType()
        {
            return _type;
        }

        /// <summary>
        /// Gets the time of the sentence
        /// </summary>
        [ComVisible(true)]
        public long GetLocalTime()
        {
            // The offset used is the machine's current local zone, not the receiver's.
            return GPSTime.GetUnixTime(_utc_time.ToLocalTime());
        }

        /// <summary>
        /// Gets the UTC time of the signal
        /// </summary>
        [ComVisible(true)]
        public long GetUTCTime()
        {
            return GPSTime.GetUnixTime(_utc_time);
        }

        /// <summary>
        /// Gets the UTC time
        /// </summary>
        public DateTime SentenceTime { get { return _utc_time; } }
    }
}
