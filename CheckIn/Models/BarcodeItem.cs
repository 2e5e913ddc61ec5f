/*
 * A bindable record for one scanned ticket barcode. It carries attendance, ticket, order and sync
 * data, and builds localized "already checked in" messages from the check-in time and the station.
 * Only Name, SyncImage and BackgroundColor raise PropertyChanged, so bound views refresh when
 * those change. All other properties are plain auto-properties that notify nothing.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CheckIn.Data;
using Xamarin.Forms;

namespace CheckIn.Models
{
    public class BarcodeItem : INotifyPropertyChanged
    {
        public string Msg_GuestIsAlreadyPresend_ScanPage
        {
            get
            {
                var msg = UiResources.ScanPage_Message_BarcodeAlreadyChecked;
                // The no-data text is used unless both a check-in time and a non-blank station are
                // known. Otherwise the {TIMESTAMP} and {LOCATION} placeholders of the template are
                // filled in.
                if (!CheckInDate.HasValue || string.IsNullOrWhiteSpace(Station))
                    msg = UiResources.ScanPage_Message_BarcodeAlreadyChecked_NoData;
                else
                {
                    // The stored time is converted to local time before it is formatted with the
                    // shared short date-time format.
                    msg = msg.Replace("{TIMESTAMP}", CheckInDate.Value.ToLocalTime().ToString(Config.ShortDateTimeFormat));
                    msg = msg.Replace("{LOCATION}", Station);
                }
                return msg;
            }
        }

        public string Msg_GuestIsAlreadyPresend_ResyncPage
        {
            get
            {
                var msg = UiResources.Resync_StatusAlreadyThere;
                if (!CheckInDate.HasValue || string.IsNullOrWhiteSpace(Station))
                    msg = UiResources.ScanPage_Message_BarcodeAlreadyChecked_NoData;
                else
                {
                    // Unlike the scan-page message, CheckInDate is formatted as stored, with no
                    // ToLocalTime call. The no-data fallback text is the same one the scan page
                    // uses.
                    msg = msg.Replace("{TIMESTAMP}", CheckInDate.Value.ToString(Config.ShortDateTimeFormat));
                    msg = msg.Replace("{LOCATION}", Station);
                }
                return msg;
            }
        }

        public string UniqueId { get; set; }
        public string Barcode { get; set; }
        public EnumAttendanceState AttendanceState { get; set; }

        /// <summary>
        /// Public backing store for Name. Writing _name directly skips the change notification.
        /// </summary>
        public string _name { get; set; }
        public string Name
        {
            get { return this._name; }
            set
            {
                this._name = value;
                this.OnPropertyChanged();
            }
        }

        public DateTime? CheckInDate { get; set; }
        public int? CheckInUserId { get; set; }
        public string Station { get; set; }
        public int? TicketCategoryId { get; set; }
        public int? TicketId { get; set; }
        public int? TicketContingent { get; set; }
        public System.Collections.Generic.Dictionary<string, string> TicketName { get; set; }
        public Order Order { get; set; }
        public Event Event { get; set; }
        public PresentSummary PresentSummary { get; set; }
        public string Ticket { get; set; }
        public string Seat { get; set; }
        public string Notes { get; set; }
        public int Status { get; set; }
        public ImageSource Image { get; set; }
        /// <summary>
        /// Private backing store for SyncImage. Only the SyncImage setter notifies listeners.
        /// </summary>
        private ImageSource _syncImage { get; set; }
        public ImageSource SyncImage
        {
            get { return this._syncImage; }
            set
            {
                this._syncImage = value;
                this.OnPropertyChanged();
            }
        }
        public DateTime? Timestamp { get; set; }
        public EnumAttendanceState PrevState { get; set; }
        public EnumSyncState SyncState { get; set; }
        public string _backgroundColor { get; set; }
        public string BackgroundColor
        {
            get { return this._backgroundColor; }
            set
            {
                this._backgroundColor = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// The assignment goes through the property setter, so it raises PropertyChanged. No
        /// handler can be attached yet, so in practice it only sets the initial background to
        /// white.
        /// </summary>
        public BarcodeItem()
        {
            BackgroundColor = "#fff";
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, for example "Name" when called
        /// from Name's setter. The null-conditional call skips raising when nobody is subscribed.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
