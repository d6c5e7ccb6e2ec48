using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace GPSLibrary.NMEAReaders
{
    /// <summary>
    /// Replays a recorded file in a loop, sending one timestamp group every poll interval.
    /// </summary>
    internal class FileReader : NMEAReader
    {
        private int _poll_time = 0;
        private string _file = "";
        private List<string> _sentences = null;
        private int _index = 0;
        private System.Timers.Timer _timer = null;

        public FileReader(GPSDevice device, string file, int poll_time)
            : base(device)
        {
            _file = file;
            _poll_time = poll_time;
            // AutoReset is off, so the handler restarts the timer itself; a slow pass can never
            // overlap the next tick.
            _timer = new System.Timers.Timer(poll_time);
            _timer.AutoReset = false;
            _timer.Elapsed += new ElapsedEventHandler(HandleTimer);
            _sentences = new List<string>();            
        }


        private void HandleTimer(object sender, ElapsedEventArgs e)
        {
            // Stop clears the list; a tick that was already queued then feeds nothing below.
            if (_index >= _sentences.Count)
                _index = 0;
            // This logic deals with simulating the arrival of sentences in bundles, thus we 
            // continue feeding sentences to the provider until the utc time of the 'bundle' 
            // we are 'simulating' is transmitted
            SentenceBundle current_bundle = _gps_device.PublishedBundle as SentenceBundle;
            // MinValue stands for no bundle yet, which GPSDevice publishes when the first sentence
            // arrives.
            DateTime last_time = DateTime.MinValue;
            if (current_bundle != null)
                last_time = current_bundle.GetRawUTCTime();
            bool bundle_not_sent = true;
            // Feeding continues until a sentence with a new timestamp causes a bundle to be
            // published, for one pass over the file at most, so a file with only one distinct
            // time or no valid checksums does not hold the timer thread.
            int fed = 0;
            while (bundle_not_sent && fed < _sentences.Count)
            {                
                fed++;
                string current_sentence = _sentences[_index];
                _index++;
                // Wraps to the start so the recording plays forever.
                if (_index >= _sentences.Count)
                    _index = 0;
                HandleSentenceReceived(current_sentence);
                current_bundle = _gps_device.PublishedBundle as SentenceBundle;
                if (current_bundle != null)
                    bundle_not_sent = current_bundle.GetRawUTCTime() == last_time;
            }

            // Restarted only after the whole group is sent, so the interval is measured between
            // groups, not fixed-rate ticks; not after Stop, which empties the list.
            if (_sentences.Count > 0)
                _timer.Start(); 
        }

        public override bool IsConnected()
        {
            // A file source always counts as connected; liveness is judged by GPSDevice through
            // the time of the last sentence.
            return true;
        }

        /// <summary>
        /// Starts the reading of the file data
        /// </summary>
        public override IResponse Start()
        {
            if (IsRunning) return Response.Error("Reader is already running!");

            if (!System.IO.File.Exists(_file)) return Response.Error("NMEA file " + _file + " does not exist!");
            
            // The file is read fully here, so later changes to it are not seen until the next
            // Start.
            string [] contents = System.IO.File.ReadAllLines(_file);

            if (contents.Length == 0) return Response.Error("There are no sentences in file " + _file);

            _sentences.Clear();
            _sentences.AddRange(contents);
            _index = 0;

            // The timer starts before the running flag is set; a very short interval can fire
            // while IsRunning is still false.
            _timer.Start();
            _is_running = true;

            return Response.Ok();
        }

        /// <summary>
        /// Stop the reading  of the file data
        /// </summary>
        public override IResponse Stop()
        {
            _sentences.Clear();
            _timer.Stop();
            _is_running = false;
            return Response.Ok();
        }
    }
}
