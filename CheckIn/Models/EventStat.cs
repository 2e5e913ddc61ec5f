/*
 * Holds an event's statistics as named counters. Each counter is a KeyValue whose display title is
 * resolved lazily from a dictionary of names keyed by language code.
 */
using System;
using System.Collections.Generic;

namespace CheckIn.Models
{
    public class EventStat
    {
        public KeyValue Confirmed;
        public KeyValue Canceled;
        public KeyValue Rejected;
        public KeyValue None;
        public KeyValue Substitute;
        public KeyValue Attendant;
        public KeyValue CheckedByMe;
        public List<Statistic> Statistics;
        public DateTime? Timestamp;
        public EventStat(){

        }
    }
    public class KeyValue
    {
        public string Key { get; set; }
        public object Value { get; set; }
        public Dictionary<string, string> Name { get; set; }
        public string _title { get; set; }
        /// <summary>
        /// Computed only while _title is null or empty, then cached. It uses the session's UI
        /// language first, otherwise the first key the dictionary enumerates.
        /// </summary>
        public string Title {
            get
            {
                if (string.IsNullOrEmpty(_title))
                {
                    if (Name == null)
                    {
                        _title = "";
                    }
                    else if (Name.ContainsKey(Session.uiLangCode))
                    {
                        _title = Name[Session.uiLangCode];
                    }
                    else
                    {
                        // "de" survives only when Name is empty, because the loop then never runs.
                        // Name["de"] on an empty dictionary throws.
                        string lang = "de";
                        foreach (var k in Name.Keys)
                        {
                            lang = k;
                            break;
                        }
                        _title = Name[lang];
                    }
                }
                return _title;
            }
            set { _title = value; }
        }
        public string Color { get; set; }

        /// <summary>
        /// Counters show black unless a color is set.
        /// </summary>
        public KeyValue()
        {
            Color = "Black";
        }
    }
}
