/*
 * Lists events that still have unsynchronised data, built from the overwatch records passed in.
 * Init rebuilds the bound collection from m_EventData, so both lists share indices. The delete
 * handler uses a button's CommandParameter as that index. It removes the record and its pending
 * entries from the database, drops the row from both lists, then rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CheckIn.Data;
using CheckIn.Models;
using Plugin.CheckIn.Logging;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CheckIn
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UnsyncDataSummary : ContentPage
    {
        private List<CheckIn.DatabaseModels.EventOverwatch> m_EventData;

        private ObservableCollection<UnsynchronisedEvents> _eventList;

        private static ILoggingService Logger { get { return CrossLoggingService.Current; } }

        public ObservableCollection<UnsynchronisedEvents> EventList
        {
            get { return _eventList; }
            set { _eventList = value; }
        }

        public UnsyncDataSummary(List<CheckIn.DatabaseModels.EventOverwatch> _eventData)
        {
            Logger.Debug("Open UnsyncDataSummary");
            m_EventData = _eventData;
            InitializeComponent();
            Init();

            BackButton.Clicked += (o, e) =>
            {
                Logger.Debug("Close UnsyncDataSummary");
                Navigation.PopAsync();
            };
        }

#pragma warning disable 1998
        public async void MapButtonDeleteClick(object sender, EventArgs e)
        {
            if (!await DisplayAlert(UiResources.Warning, UiResources.Unsync_DeleteRequest, UiResources.Yes, UiResources.No))
                return;
            // CommandParameter must hold the row's ID, which equals its position in m_EventData.
            var commandId = int.Parse((sender as Button).CommandParameter.ToString());

            DatabaseManager.Instance.RemoveOverwatchAndAllPendings(m_EventData[commandId]);
            // Both lists shrink together so positions stay aligned until Init renumbers the IDs.
            EventList.RemoveAt(commandId);
            m_EventData.RemoveAt(commandId);

            Init();
        }
#pragma warning restore 1998
        public void Init()
        {
            // A fresh collection is bound on every call, so earlier rows are discarded rather than
            // duplicated.
            _eventList = new ObservableCollection<UnsynchronisedEvents>();
            EventView.ItemsSource = EventList;

            int i = 0;
            foreach (var item in m_EventData)
            {
                UnsynchronisedEvents ev = new UnsynchronisedEvents();
                var eventName = item.EventName;
                // The last 11 characters are treated as the event code. A 20-character name yields
                // a 9-character EventName, and names shorter than 11 characters make Substring
                // throw.
                ev.EventName = eventName.Substring(0, eventName.Length - 11);
                ev.EventCode = eventName.Substring(eventName.Length - 11, 11);
                ev.TimestempPendingSync = item.TimestempPendingSync;
                ev.UnsyncAmmount = DatabaseManager.Instance.GetPendingAmountOfEvent(item);
                ev.EventEnd = item.EventEnd;
                ev.linkedOverwatch = item;
                // The sequential ID is what delete buttons pass back as their index.
                ev.ID = i++;
                EventList.Add(ev);
            }
        }
        
    }
}
