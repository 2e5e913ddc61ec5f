/*
 * Carries one statistic's counts and color, with a title taken lazily from a language-keyed name
 * dictionary unless set directly.
 */
using System.Collections.Generic;

namespace CheckIn.Models
{
	public class Statistic
	{
		public Dictionary<string, string> Name { get; set; }
		public string _title { get; set; }
		/// <summary>
		/// Computed on a read while _title is null or empty, then cached: a null Name gives an
		/// empty title, otherwise the entry for Session.uiLangCode, else the value under the
		/// dictionary's first enumerated key.
		/// </summary>
		public string Title {
			get {
				if (string.IsNullOrEmpty(_title))
				{
					if (this.Name == null)
					{
						_title = "";
					}
					else if (this.Name.ContainsKey(Session.uiLangCode))
					{
						_title = this.Name[Session.uiLangCode];
					}
					else
                    {
						string firstKey = "de";
						foreach (string key in this.Name.Keys)
						{
							firstKey = key;
							break;
						}
						_title = this.Name[firstKey];
					}
				}
				return _title;
			}
			set { _title = value; }
		}
		public string Subtitle { get; set; }
		public int Attendant { get; set; }
		public int Guests { get; set; }
		public int Contingent { get; set; }
		public string Color { get; set; }

		public Statistic()
		{
			this.Attendant = 0;
			this.Guests = 0;
			this.Contingent = 0;
			this.Color = "Gray";
		}
	}
}
