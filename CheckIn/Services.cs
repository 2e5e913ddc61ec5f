/*
 * Holds process-wide static state shared by the app's pages. Services keeps the API and database
 * service references, toggles activity indicators and checks HTTPS URLs against a host list, while
 * Session keeps login, tenant, event and guest list data. Guest list changes come in through the
 * Guests setter or MergeGuestlist, and both flag TicketGuestCount for a lazy rebuild on its next
 * read. Present counts are kept apart: they are built from attendance states, then raised one
 * check-in at a time or overwritten from a PresentSummary.
 */
using System.Collections.Generic;
using System.Linq;
using CheckIn.Data;
using Plugin.CheckIn.Logging;
using Xamarin.Forms;

namespace CheckIn
{
  /// <summary>
  ///   Global service object
  /// </summary>
  public class Services
  {
    /// <summary>
    /// The pages call apiService directly, so it must be assigned before any of them opens.
    /// </summary>
    public static ApiService apiService;
    public static DatabaseService dbService;

    /// <summary>
    /// Allowed host domains: a URL's host (without its port) must be one of these or end with
    /// "." and one of these.
    /// </summary>
    private static List<string> UrlWhitelist = new List<string>()
    {
      "events-portal.example",
      "partner-bank.example"
    };

    private static ILoggingService Logger
    {
      get { return CrossLoggingService.Current; }
    }

    public static void startActivity(ref ActivityIndicator activityIndicator)
    {
      activityIndicator.IsVisible = true;
      activityIndicator.IsRunning = true;
    }

    public static void stopActivity(ref ActivityIndicator activityIndicator)
    {
      activityIndicator.IsRunning = false;
      activityIndicator.IsVisible = false;
    }

    public static bool IsUrlValid(string url)
    {
      Logger.Debug(string.Format("verify url {0}", url));
      string[] splitted = url.Split(new char[] { '/', '\\' }, System.StringSplitOptions.RemoveEmptyEntries);
      if (splitted.Length == 2 && splitted[0] == "https:" &&
          UrlWhitelist.Any(white => ("." + splitted[1].Split(':')[0]).EndsWith("." + white, System.StringComparison.Ordinal)) &&
          System.Uri.IsWellFormedUriString(url, System.UriKind.Absolute))
      {
        Logger.Debug("url O.K.");
        return true;
      }
      else
      {
        Logger.Debug("url not valid");
        return false;
      }
    }
  }

  /// <summary>
  ///   Global sesssion object
  /// </summary>
  public static class Session
  {
    // General
    public static string uiLangCode = "de";
    public static string Scope;
    public static string Tenant;
    public static string UniqueId;
    public static int Id;
    public static string DeviceName;

    // Events
    public static Models.Event SelectedEvent;
    public static List<Models.Event> Events;

    // Guestlist
    public static List<Models.BarcodeItem> Guests
    {
      get
      {
        return guests;
      }
      set
      {
        guests = value;
        guestDataChanged = true;
      }
    }

    /// <summary>
    /// The "Event" key holds the total number of guests, and each ticket id's string holds that
    /// ticket's guests; guests without a ticket count only toward "Event". E.g. three guests, two
    /// on ticket 7 and one without, give {"Event":3,"7":2}.
    /// </summary>
    public static Dictionary<string, int> TicketGuestCount
    {
      get
      {
        // Assigning Guests or merging into it sets the flag; a null guest list throws here.
        if (guestDataChanged || ticketGuestCount == null)
        {
          guestDataChanged = false;
          ticketGuestCount = new Dictionary<string, int>();
          ticketGuestCount.Add("Event", guests.Count);
          foreach (Models.BarcodeItem guest in guests)
          {
            if (guest.TicketId.HasValue)
            {
              string ticketId = guest.TicketId.ToString();
              if (ticketGuestCount.ContainsKey(ticketId))
                ticketGuestCount[ticketId]++;
              else
                ticketGuestCount.Add(ticketId, 1);
            }
          }
        }
        return ticketGuestCount;
      }
    }

    /// <summary>
    /// Built only on the first read; later guest list changes don't rebuild it, and only the three
    /// methods below change it afterwards.
    /// </summary>
    public static Dictionary<string, int> PresentGuestCount
    {
      get
      {
        if (presentGuestCount == null)
        {
          RecalculatePresentGuestCountAll();
        }
        return presentGuestCount;
      }
    }
    /// <summary>
    /// Needs the dictionary already built with its "Event" entry, for example by a read of
    /// PresentGuestCount; otherwise the first line throws. Adds one to the event total and, if the
    /// guest has a ticket, to that ticket's entry.
    /// </summary>
    public static void IncreasePresentGuestCount(Models.BarcodeItem _item)
    {
      presentGuestCount["Event"]++;
      if (_item.TicketId.HasValue)
      {
        // increase or add ticket count
        if (presentGuestCount.ContainsKey(_item.TicketId.ToString()))
        {
          presentGuestCount[_item.TicketId.ToString()]++;
        }
        else
        {
          presentGuestCount.Add(_item.TicketId.ToString(), 1);
        }
      }
    }
    /// <summary>
    /// Counts as present each guest whose attendance state is neither None nor NoShow. E.g. two
    /// present guests on ticket 5, one present guest without a ticket and one NoShow give
    /// {"5":2,"Event":3}. Throws if the guest list is null.
    /// </summary>
    public static void RecalculatePresentGuestCountAll()
    {
      presentGuestCount = new Dictionary<string, int>();
      int sum = 0;

      foreach (Models.BarcodeItem guest in guests)
      {
        if (guest.AttendanceState != Models.EnumAttendanceState.None &&
            guest.AttendanceState != Models.EnumAttendanceState.NoShow)
        {
          sum++;
          if (guest.TicketId.HasValue)
          {
            // increase or add ticket count
            string ticketId = guest.TicketId.ToString(); 
            if (presentGuestCount.ContainsKey(ticketId))
            {
              presentGuestCount[ticketId]++;
            }
            else
            {
              presentGuestCount.Add(ticketId, 1);
            }
          }
        }
      }
      // add event count
      presentGuestCount.Add("Event", sum);
    }
    /// <summary>
    /// Overwrites the event total and the named ticket's total with the summary's sums instead of
    /// incrementing them, so the local counts follow the PresentSummary.
    /// </summary>
    public static void UpdatePresentGuestCount(string _ticketId, Models.PresentSummary _summary)
    {
      presentGuestCount["Event"] = _summary.EventPresentSum;

      if (presentGuestCount.ContainsKey(_ticketId))
      {
        presentGuestCount[_ticketId] = _summary.TicketPresentSum;
      }
      else
      {
        presentGuestCount.Add(_ticketId, _summary.TicketPresentSum);
      }
    }

    private static List<Models.BarcodeItem> guests;
    private static Dictionary<string, int> ticketGuestCount;
    private static Dictionary<string, int> presentGuestCount;
    /// <summary>
    /// Starts true so that the first read of TicketGuestCount builds the dictionary.
    /// </summary>
    private static bool guestDataChanged = true;

    public static string DateFilter
    {
      get
      {
        // Written in the invariant culture's format, whatever the device's culture; the minimum
        // value before any sync makes the filter match everything.
        return "filter=LastUpdateDate -gt " + Session.GuestlistTimestemp.ToString(System.Globalization.CultureInfo.InvariantCulture);
      }
    }
    public static System.DateTime GuestlistTimestemp = System.DateTime.MinValue;
    /// <summary>
    /// Replaces entries with the same UniqueId and appends the rest; cost grows with old × new list
    /// sizes. An empty or null list is replaced outright; either way the counts are marked as changed.
    /// </summary>
    public static void MergeGuestlist(List<Models.BarcodeItem> _updatedList)
    {
      if (Session.Guests == null || Session.Guests.Count == 0)
      {
        Session.Guests = _updatedList;
        return;
      }
      foreach (Models.BarcodeItem item in _updatedList)
      {
        bool needsAdd = true;
        // Linear search by UniqueId where the first match wins. If an id repeats within the update
        // list, the later item replaces the one just appended.
        for (int i = 0; i < Session.Guests.Count; i++)
        {
          if (Session.Guests[i].UniqueId == item.UniqueId)
          {
            Session.Guests[i] = item;
            needsAdd = false;
            break;
          }
        }
        if (needsAdd)
          Session.Guests.Add(item);
      }
      // Replacing or adding items in place goes around the Guests setter, so the flag has to be
      // set here for TicketGuestCount to rebuild.
      guestDataChanged = true;
    }

    /// <summary>
    ///   reset session
    /// </summary>
    public static void Reset()
    {
      // Leaves uiLangCode, DeviceName and the present guest counts as they are; setting Guests
      // through its setter marks the ticket counts for a rebuild.
      Scope = null;
      Tenant = null;
      UniqueId = null;
      Id = -1;
      GuestlistTimestemp = System.DateTime.MinValue;
      SelectedEvent = null;
      Events = null;
      Guests = null;
    }
  }
}
