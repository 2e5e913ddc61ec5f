/*
 * Builds an event model from a JSON object, taking the name in the session's UI language with a
 * German fallback, then parsing the check-in flag and contingent.
 */
using Newtonsoft.Json.Linq;
using System;

namespace CheckIn.Models
{
    public class Event
    {
        // Properties
        public string UniqueId { get; set; }
        public string Name { get; set; }
        public bool IsCheckinOnlyForConfirmedGuests { get; set; }
        public Int32 Contingent { get; set; }

        public Event(JObject jObj)
        {
            // Appending "" turns a missing language entry into an empty string, so the whitespace
            // check falls back to "de".
            string _name = jObj["Name"][Session.uiLangCode] + "";
            if (string.IsNullOrWhiteSpace(_name))
                _name = jObj["Name"]["de"].ToString();
            // The display name carries the id in parentheses, e.g. "Gala (42)".
            Name = _name + " (" + jObj["UniqueId"] + ")";
            UniqueId = jObj["UniqueId"].ToString();
            // False when the key is absent; the lowercase comparison also accepts "True".
            IsCheckinOnlyForConfirmedGuests =
                jObj["IsCheckinOnlyForConfirmedGuests"] != null &&
                jObj["IsCheckinOnlyForConfirmedGuests"].ToString().ToLower() == "true";
            // Convert.ToInt32 throws on a missing or non-numeric Contingent.
            Contingent = Convert.ToInt32(jObj["Contingent"].ToString());
        }
        public Event() { }
    }
}
