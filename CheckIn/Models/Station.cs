/*
 * Describes one device by name and platform, with its CheckedByMe count, an online flag, an
 * optional last-activity time and a Xamarin.Forms image.
 */
using System;
using Xamarin.Forms;

namespace CheckIn.Models
{
	public class Station
	{
		public string DeviceName { get; set; }
		public string DevicePlatform { get; set; }
		public int CheckedByMe { get; set; }
		public bool IsOnline { get; set; }
		public DateTime? LastActivityDate { get; set; }
		public ImageSource Image { get; set; }
	}
}
