/*
 * Shows the pending guest messages passed in by the caller and lets the user either go back or,
 * after confirming, delete each listed guest's data from the database and leave the page. Opening
 * the page sets the database service's m_remainingAsyncs flag to true, and confirming the deletion
 * sets it to false before the deletes run.
 */
using Plugin.CheckIn.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.AppCenter.Crashes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CheckIn.Data;
using CheckIn.Models;

namespace CheckIn
{
    [XamlCompilationAttribute(XamlCompilationOptions.Compile)]
    public partial class PendingGuestSummary : ContentPage
    {
        private static ILoggingService Logger => CrossLoggingService.Current;

        private List<PendingGuestMessage> m_ErrorList;
        private ObservableCollection<PendingGuestMessage> GuestList { get; set; }

        public PendingGuestSummary(List<PendingGuestMessage> _content)
        {
            // Only the reference is stored, so the delete loop later walks the caller's own list.
            m_ErrorList = _content;
            InitializeComponent();
            Init();
        }

        public void Init()
        {
            Services.dbService.m_remainingAsyncs = true;

            GuestList = new ObservableCollection<PendingGuestMessage>();
            GuestStateView.ItemsSource = GuestList;

            m_ErrorList.ForEach(p => GuestList.Add(p));

            BackButton.Clicked += (o, e) => 
            {
                Navigation.PopAsync();
            };
            
            ClearErrorButton.Clicked += async (o, e) => 
            {
                try
                {
                    bool result = await DisplayAlert(UiResources.Info, UiResources.Resync_DeleteRequest, UiResources.Yes, UiResources.No);

                    // Answering No leaves the flag and the stored data unchanged.
                    if (!result) return;

                    Services.dbService.m_remainingAsyncs = false;
                    
                    // Counting down marks the last entry. With three messages, remaining goes 2,
                    // 1, 0, so only the third delete omits the false argument.
                    var remaining = m_ErrorList.Count;
                    foreach (var pendingGuestMessage in m_ErrorList)
                    {
                        remaining--;

                        if (remaining == 0)
                        {
                            Services.dbService.DB_DeleteGuestData(pendingGuestMessage.GuestCode);
                        }
                        else
                        {
                            Services.dbService.DB_DeleteGuestData(pendingGuestMessage.GuestCode, false);
                        }
                    }

                    await Navigation.PopAsync();
                }
                catch (Exception ex)
                {
                    // Any failure in the alert, the deletes or navigation is logged and reported
                    // to App Center here instead of leaving the async handler.
                    Logger.Error(ex, "Exception during remove guests from db");
                    Crashes.TrackError(ex);
                }
            };
        }
    }
}
