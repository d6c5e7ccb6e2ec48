/*
 * Holds a list of sentences and the UTC time they share, published by the device when a sentence
 * with a new time arrives; the first one it publishes is empty, timed DateTime.MinValue.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GPSLibrary
{
    [ComVisible(true)]
    public class SentenceBundle : ISentenceBundle
    {
        private List<ISentence> _sentences = null;
        private DateTime _utc_time = DateTime.MinValue;

        public SentenceBundle()
        {

        }

        public SentenceBundle(List<ISentence> sentences, DateTime utc_time)
        {
            // The list is kept by reference; the device starts a new list after publishing this
            // one.
            _sentences = sentences;
            _utc_time = utc_time;
        }

        [ComVisible(true)]
        public int GetNumberOfSentences()
        {
            // A default-constructed bundle has no list, so it counts zero.
            if (_sentences == null) return 0;
            return _sentences.Count;
        }

        [ComVisible(true)]
        public ISentence GetSentence(int index)
        {
            return _sentences[index];
        }

        [ComVisible(true)]
        public long GetBundleLocalTime()
        {
            return GPSTime.GetUnixTime(_utc_time.ToLocalTime());
        }

        [ComVisible(true)]
        public long GetBundleUTCTime()
        {
            return GPSTime.GetUnixTime(_utc_time);
        }

        public DateTime GetRawUTCTime()
        {
            return _utc_time;
        }
    }
}
