/*
 * Turns ad-library and app-window activity into SessionDataRow records kept in a
 * SessionDataDatabase, and sends them as one gzipped JSON POST when that database reports that its
 * record limit is reached. Each public Remember method builds one row with an event name and its
 * fields and adds it, most of them only while IsEnabled is true. UpdateAfterConfigResponse reads
 * the "session" section of the config reply to set IsEnabled and the record limit, and clears
 * stored rows when recording is off. The database's limit event starts SendSessionDataReport,
 * which drains every row through GetJsonReport. Both report getters empty the store as they read
 * it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Windows.UI.Core;
using Windows.UI.Xaml;
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.shared.Models.SessionData;
using DraleRel.shared.Models.SessionData.Events;
using DraleRel.utils;
using Windows.Data.Json;

namespace DraleRel.shared.Controllers._6._11.x
{
    /// <summary>
    /// Until UpdateAfterConfigResponse sets IsEnabled, it stays false, and the gated Remember
    /// methods and the window handler drop their events.
    /// </summary>
    class SessionDataController : LoggableBase<SessionDataController>, ISessionDataController
    {
        /// <summary>
        /// Record limit used when the config omits the limit or gives one below 1, and reported by
        /// SessionDataLimit when no database exists.
        /// </summary>
        private const int k_defaultLimit = 40;

        /// <summary>
        /// Gate checked at the start of most Remember methods and of the window handler; its setter
        /// is public, so code outside the config path can also switch recording on or off.
        /// </summary>
        public bool IsEnabled { get; set; }
        public long Timeout { get; private set; }
        private AnalyticsService m_sdk = null;
        SessionDataDatabase m_sessionDataDatabase;

        /// <summary>
        /// Guards m_sdk and the config update; the Remember methods add rows without taking it.
        /// </summary>
        private object m_syncObject;
        /// <summary>
        /// Namespaced group name given to each outgoing report request, built once in the
        /// constructor.
        /// </summary>
        string nsReportSessionData;

        public SessionDataController(string nameSpace) : base(nameSpace)
        {
            // Created before the try, so the lock object exists even if the rest of construction
            // throws.
            m_syncObject = new object();
            try
            {
                nsReportSessionData = MiscUtils.GetCustomNameSpaceForDb(m_nameSpace, "_sdk_report_session_data");

                m_sessionDataDatabase = new SessionDataDatabase(nameSpace);

                // hook to when app goes into background
                Window.Current.CoreWindow.Activated -= CoreWindow_Activated;
                // The window handler records foreground and background transitions for as long as
                // this object stays subscribed.
                Window.Current.CoreWindow.Activated += CoreWindow_Activated;
                m_sessionDataDatabase.m_onMaxRecordsReached -= M_sessionDataDatabase_m_onMaxRecordsReached;
                // When the database reaches its limit it raises this event, which starts an upload
                // of everything stored.
                m_sessionDataDatabase.m_onMaxRecordsReached += M_sessionDataDatabase_m_onMaxRecordsReached;
                // Initialize is async void, so the constructor carries on once the database
                // initialization first awaits and never sees its result; failures there are logged
                // inside Initialize.
                Initialize();
            }
            catch (Exception ex)
            {
                // Any failure above is only logged, which can leave the controller without a
                // database or window hooks; SessionDataLimit checks for a null database, while the
                // Remember methods fall back on their own catch blocks.
                m_log.Error(ex.ToString());
            }
        }
        private async void Initialize()
        {
            try
            {
                await m_sessionDataDatabase.Initialize();
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }

        }

        public event EventHandler m_onNewConfigReceivedEvent;

        public void OnConfigReceived()
        {
            try
            {
                // The null-conditional call does nothing when there are no subscribers, and an
                // exception from a handler is logged here instead of reaching the config code.
                m_onNewConfigReceivedEvent?.Invoke(this, EventArgs.Empty);

            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }

        }

        public void UpdateAfterConfigResponse(SharedConfig nc, AnalyticsService zentezaAd, JsonObject reply)
        {
            try
            {
                lock (m_syncObject)
                {
                    // This runs under the lock, so it and WatchForEndOfInitialization never write
                    // m_sdk at the same time.
                    m_sdk = zentezaAd;
                    // A missing "session" section leaves IsEnabled and the record limit as they
                    // were; a null reply throws here and ends in the catch below.
                    JsonObject sessionData = reply.GetNamedObject("session", null);
                    if (sessionData != null)
                    {
                        IsEnabled = sessionData.GetNamedBoolean("enabled", false);
                        // Worked case: {"enabled":true,"limit":0} gives limit 0, which the check
                        // below turns into 40; a missing "limit" also gives 40.
                        int limit = JsonUtils.GetIntValueOrDefault(sessionData, "limit", k_defaultLimit, m_log);
                        if (limit < 1)
                        {
                            limit = k_defaultLimit;
                        }

                        m_sessionDataDatabase.SetRecordLimit(limit);
                    }

                    if (IsEnabled == false)
                    {
                        // Turning recording off discards all stored rows without sending them,
                        // including rows added before this reply arrived.
                        m_sessionDataDatabase.ClearAllRecords();
                    }
                    // Runs whether or not the section was present, so subscribers hear of every
                    // config reply; handlers run while the lock is still held.
                    OnConfigReceived();
                }
                // Logged outside the lock; it reads the limit the database reports after any
                // change above.
                m_log.Info(string.Format("Session Data limit is {0}", m_sessionDataDatabase.GetRecordLimit()));
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Reads and writes the database's limit directly; unlike the config path, the setter
        /// applies no lower bound, and both accessors skip the database when it was never created.
        /// </summary>
        internal int SessionDataLimit
        {
            get
            {
                if(m_sessionDataDatabase != null)
                {
                    return (int)m_sessionDataDatabase.GetRecordLimit();
                }
                return k_defaultLimit;
            }

            set {
                if(m_sessionDataDatabase != null)
                {
                    m_sessionDataDatabase.SetRecordLimit(value);
                }
            }
        }

        /// <summary>
        /// Called when app window changes from active/deactive
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void CoreWindow_Activated(CoreWindow sender, WindowActivatedEventArgs args)
        {
            try
            {
                // Activation changes that happen while recording is disabled are not recorded.
                if (IsEnabled == false)
                {
                    return;
                }

                switch (args.WindowActivationState)
                {
                    // Only Deactivated counts as going to the background; both activated states
                    // and any other value reach the shared branch and are recorded as a foreground
                    // event.
                    case CoreWindowActivationState.Deactivated:
                        m_sessionDataDatabase.AddEvent(new SessionDataRow
                        {
                            Event = "app_background"
                        });
                        break;

                    case CoreWindowActivationState.CodeActivated:
                    case CoreWindowActivationState.PointerActivated:
                    default:
                        m_sessionDataDatabase.AddEvent(new SessionDataRow
                        {
                            Event = "app_foreground"
                        });
                        break;
                }
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        public void RememberInitializationStart()
        {
            try
            {
                // dont remember a second initialize call
                m_numberOfInitializations++;
                // Unlike most Remember methods this one ignores IsEnabled, and the counter is
                // updated without the lock. Only the second call is skipped: calls 1, 2, 3 and 4
                // give counts 1, 2, 3 and 4, so rows are written for calls 1, 3 and 4.
                if (m_numberOfInitializations != 2)
                {
                    m_sessionDataDatabase.AddEvent(new SessionDataRow
                    {
                        Event = "init"
                    });
                }
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }


        }

        public void RememberInitializationEnd(bool success)
        {
            try
            {
                if (IsEnabled == false)
                {
                    return;
                }

                // Success carries the caller's outcome flag for the initialization.
                m_sessionDataDatabase.AddEvent(new SessionDataRow() { Event = "init_end", Success = success });
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Only stores the ad instance under the lock; it adds no row and does not check IsEnabled.
        /// </summary>
        public void WatchForEndOfInitialization(AnalyticsService zentezaAd)
        {
            try
            {
                lock (m_syncObject)
                {
                    m_sdk = zentezaAd;
                }
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        public void RememberAdAvailableEvent(string eventId, string placement)
        {
            try
            {
                if (IsEnabled == false)
                {
                    return;
                }
                m_sessionDataDatabase.AddEvent(new SessionDataRow
                {
                    Event = "ad_available",
                    Placement = placement,
                    EventId = eventId
                });
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }



        public void RememberPlayAdByPublisher(string eventId, long when, bool success)
        {
            try
            {
                if (IsEnabled == false)
                {
                    return;
                }
                // Timestamp is taken from the caller's value, not generated here.
                m_sessionDataDatabase.AddEvent(new SessionDataRow()
                {
                    Event = "play_ad",
                    EventId = eventId,
                    Timestamp = when,
                    Success = success
                });
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        public void RememberLoadAdByPublisher(string placementId)
        {
            try
            {
                if (IsEnabled == false)
                {
                    return;
                }
                m_sessionDataDatabase.AddEvent(new SessionDataRow()
                {
                    Event = "load_ad",
                    Placement = placementId
                });
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        public void RememberLoadAdEndByPublisher(string placementId, bool success)
        {
            try
            {
                if (IsEnabled == false)
                {
                    return;
                }
                m_sessionDataDatabase.AddEvent(new SessionDataRow()
                {
                    Event = "load_ad_end",
                    Placement = placementId,
                    Success = success
                });
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        public void RememberOrientationByPublisher(AdOrientation orientation)
        {
            try
            {
                if (IsEnabled == false)
                {
                    return;
                }

                m_sessionDataDatabase.AddEvent(new SessionDataRow()
                {
                    Event = "orientation",
                    Orientation = orientation.ToString().ToLower()
                });
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        public void RememberMuteByPublisher(string eventId, bool muted)
        {
            try
            {
                if (IsEnabled == false)
                {
                    return;
                }

                m_sessionDataDatabase.AddEvent(new SessionDataRow()
                {
                    Event = "mute",
                    EventId = eventId,
                    Muted = muted
                });
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        public void RememberWillShowAd(string adId)
        {
            try
            {
                if (IsEnabled == false)
                {
                    return;
                }

                m_sessionDataDatabase.AddEvent(new SessionDataRow()
                {
                    Event = "will_show_ad",
                    EventId = adId
                });
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        public void RememberUserDismissedAd(string adId)
        {
            try
            {
                if (IsEnabled == false)
                {
                    return;
                }

                m_sessionDataDatabase.AddEvent(new SessionDataRow()
                {
                    Event = "dismiss_ad",
                    EventId = adId
                });
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        public void RememberAshwidEnabled(bool ashwidEnabled)
        {
            try
            {
                // There is no IsEnabled gate here, so this row is written even while recording is
                // disabled; the flag goes in Success.
                m_sessionDataDatabase.AddEvent(new SessionDataRow()
                {
                    Event = "ashwid",
                    Success = ashwidEnabled
                });
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        public void RememberUserWasRewarded(string eventId)
        {
            try
            {
                if (IsEnabled == false)
                {
                    return;
                }

                m_sessionDataDatabase.AddEvent(new SessionDataRow()
                {
                    Event = "rewarded",
                    EventId = eventId
                });
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        public void RememberAdsCachedEvent(string eventId, bool foundFileInCache, string url)
        {
            try
            {
                if (IsEnabled == false)
                {
                    return;
                }

                // A null or blank url is logged as an error and no row is written.
                if (string.IsNullOrWhiteSpace(url) == true)
                {
                    m_log.Error("Session Data : ad part has bad url.");
                    return;
                }

                // Only video assets are recorded; the url is lower-cased before the check, so
                // "clip.MP4" matches, while a url without ".mp4" is skipped without logging.
                // AssetSource is "cached" when the file was found locally and "cdn" otherwise.
                if (url.ToLower().Contains(".mp4") == true)
                {
                    m_sessionDataDatabase.AddEvent(new SessionDataRow()
                    {
                        Event = "ads_cached",
                        EventId = eventId,
                        AssetSource = foundFileInCache == true ? "cached" : "cdn"
                    });
                }
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        public void RememberAdExpired(string eventId)
        {
            try
            {
                if (IsEnabled == false)
                {
                    return;
                }

                m_sessionDataDatabase.AddEvent(new SessionDataRow()
                {
                    Event = "ad_expired",
                    EventId = eventId
                });
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Converts all the Json rows to a single string so we can print it.
        /// </summary>
        /// <returns>a human readable representatation of our saved session data</returns>
        public async Task<string> GetReportAndClear()
        {
            try
            {
                StringBuilder reportAsString = new StringBuilder();

                // Reading drains the store, so after this call the rows are gone whether or not
                // the text is used.
                List<SessionDataRow> rows = await m_sessionDataDatabase.GetAllRecordsAndClear();
                foreach (SessionDataRow sessionDataRow in rows)
                {
                    reportAsString.AppendLine(sessionDataRow.ToString());
                }
                return reportAsString.ToString();
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
                // On failure the exception text is returned in place of a report, so callers get a
                // string either way.
                return ex.ToString();
            }
        }

        public async Task<JsonObject> GetJsonReport()
        {
            try
            {
                JsonObject reportAsJson = new JsonObject();
                JsonArray events = new JsonArray();
                // The result has the shape {"session_events":[row, row, ...]};
                // SendSessionDataReport looks up this key to test for an empty report.
                reportAsJson.Add("session_events", events);

                // Rows are cleared as they are read, so a report built here and then not sent
                // takes its rows with it.
                List<SessionDataRow> rows = await m_sessionDataDatabase.GetAllRecordsAndClear();
                foreach (SessionDataRow sessionDataRow in rows)
				{
					events.Add(sessionDataRow.ToJsonObject());
                }
                return reportAsJson;
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
                // Null on failure; SendSessionDataReport then throws when it indexes the result,
                // and returns false.
                return null;
            }
        }

        /// <summary>
        /// Converts all our stored events to json to get ready for sending, then clears everything
        /// </summary>
        /// <returns></returns>
        internal async Task<bool> SendSessionDataReport()
        {
            try
            {
                // The request object and all its settings come from the environment registered
                // under this controller's namespace.
                NetworkRequest request = InstanceManager.Environemnt[m_nameSpace].NetworkRequest;

                request.UseGzip = true;
                request.Url = InstanceManager.Environemnt[m_nameSpace].Config.EndpointSdkBi;
                // The url is checked before GetJsonReport runs, so a missing endpoint returns
                // false and the stored rows stay in the database.
                if (string.IsNullOrWhiteSpace(request.Url) == true)
                {
                    m_log.Error("Trying to send a session data report without a Url;  something went wrong with /config");
                    return false;
                }

                request.Method = NetworkRequestMethod.POSTJSON;
                request.RetryCount = InstanceManager.Environemnt[m_nameSpace].RetryAttemptCritical;
                request.RetryPeriod = InstanceManager.Environemnt[m_nameSpace].DelayForSoftError;
                request.Group = nsReportSessionData;
                var reportAsJson = await GetJsonReport();

                // By this point the rows have been drained, so an empty report returns false with
                // nothing left to send.
                if (reportAsJson["session_events"].GetArray().Count <= 0)
                {
                    m_log.Error("Tried to send Session Data Report with no data.");
                    return false;
                }

                request.Data = JsonUtils.JsonToDictionary(reportAsJson);
                // Standard fields are added into the same dictionary that already holds the
                // session_events entry.
                JsonUtils.GetStandardData(m_nameSpace, request.Data);

                await InstanceManager.Environemnt[m_nameSpace].NetworkManager.AddRequestAsync(request);
                // True means the request was queued with the network manager, which retries using
                // the count and period set above; it says nothing about delivery.
                return true;
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Public counter read by RememberInitializationStart; GenerateFakeData also advances it
        /// through that method.
        /// </summary>
        public int m_numberOfInitializations = 0;

        /// <summary>
        /// We expect approximately 20-30 events per session, per publisher. Each event is 1-2kb. This means a custom report would be 20-60kb. That is
        /// not a big deal so we will send this up after we go pass the limit.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void M_sessionDataDatabase_m_onMaxRecordsReached(object sender, EventArgs e)
        {
            try
            {
                // The handler is async void, so this try keeps an exception from escaping the
                // event call; the boolean result of the send is ignored.
                await SendSessionDataReport();
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        internal void GenerateFakeData(int numRows)
        {
            Random rand = new Random();
            for (int i = 0; i < numRows; i++)
            {
                // Next(12) yields 0 to 11, and 11 reaches the default branch, which also records a
                // load, so load_ad comes up about twice in twelve draws. The fake rows go through
                // the public methods, so the IsEnabled gate and the initialization counter apply
                // to them too.
                int numberChoice = rand.Next(12);
                switch (numberChoice)
                {
                    case 0:
                        RememberInitializationStart();
                        break;
                    case 1:
                        // Next(2) > 0 is true for 1, so each flag here is true half of the time on
                        // average.
                        RememberInitializationEnd((rand.Next(2) > 0));
                        break;
                    case 2:
                        RememberAdAvailableEvent(GetFakeEventId(), "FakePlacement");
                        break;
                    case 3:
                        RememberPlayAdByPublisher(GetFakeEventId(), MiscUtils.GetTimeStamp(), (rand.Next(2) > 0));
                        break;
                    case 4:
                        RememberLoadAdByPublisher("FakePlacement");
                        break;
                    case 5:
                        RememberLoadAdEndByPublisher("FakePlacement", (rand.Next(2) > 0));
                        break;
                    case 6:
                        // Next(3) maps 0 to landscape, 1 to portrait and 2 to auto-rotate.
                        switch (rand.Next(3))
                        {
                            case 0:
                                RememberOrientationByPublisher(AdOrientation.Landscape);
                                break;
                            case 1:
                                RememberOrientationByPublisher(AdOrientation.Portrait);
                                break;
                            default:
                                RememberOrientationByPublisher(AdOrientation.AutoRotate);
                                break;
                        }
                        break;
                    case 7:
                        RememberMuteByPublisher(GetFakeEventId(), (rand.Next(2) == 0));
                        break;
                    case 8:
                        RememberWillShowAd(GetFakeEventId());
                        break;
                    case 9:
                        RememberUserDismissedAd(GetFakeEventId());
                        break;
                    case 10:
                        RememberAshwidEnabled((rand.Next(2) == 0));
                        break;
                    default:
                        RememberLoadAdByPublisher("FakePlacement");
                        break;
                }
            }
        }

        private string GetFakeEventId()
        {
            // Format "N" gives 32 hex digits with no hyphens.
            return Guid.NewGuid().ToString("N");
        }

    }
}
