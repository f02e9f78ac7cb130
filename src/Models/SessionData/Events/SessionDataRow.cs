/*
 * Holds one session analytics event as stored in the database, with its kind in Event and its time
 * in Timestamp. The Event value decides which other fields matter: ToString and
 * AddEventSpecificJsonFields both switch on it, and both throw for any value not among the listed
 * event constants. Id is the primary key, so rows recorded within the same millisecond are kept
 * apart; Timestamp is the only supported index, "timestamp", which the database queries to return
 * rows oldest first.
 */
using System;
using DraleRel.utils;
using Windows.Data.Json;
using System.Runtime.Serialization;

namespace DraleRel.shared.Models.SessionData.Events
{
	[DataContract]
	internal class SessionDataRow :
		DBEntity
	{

		/// <summary>
		/// Event kind values; each one has a case in both ToString and AddEventSpecificJsonFields.
		/// </summary>
		public const string k_init = "init";
		public const string k_init_end = "init_end";
		public const string k_app_background = "app_background";
		public const string k_app_foreground = "app_foreground";
		public const string k_ashwid = "ashwid";
		public const string k_will_show_ad = "will_show_ad";
		public const string k_dismiss_ad = "dismiss_ad";
		public const string k_rewarded = "rewarded";
		public const string k_ad_expired = "ad_expired";
		public const string k_play_ad = "play_ad";
		public const string k_load_ad = "load_ad";
		public const string k_load_ad_end = "load_ad_end";
		public const string k_ad_available = "ad_available";
		public const string k_orientation = "orientation";
		public const string k_mute = "mute";
		public const string k_ads_cached = "ads_cached";

		/// <summary>
		/// JSON key names for the event-specific fields.
		/// </summary>
		protected const string k_success = "success";
		protected const string k_used = "used";
		protected const string k_eventid = "event_id";
		protected const string k_placement_id = "placement_id";

		[DataMember]
		public string Event {get;set;}
		[DataMember]
		public long Timestamp { get; set; } = MiscUtils.GetTimeStamp ();
		[DataMember]
		public string Id { get; set; } = Guid.NewGuid ().ToString ();
		[DataMember]
		public bool Success { get; set; }
		[DataMember]
		public string EventId { get; set; }
		internal const string k_event = "event";
		internal const string k_timestamp = "timestamp";
		[DataMember]
		public string Placement { get; set; }
		[DataMember]
		public string Orientation { get; set; }
		[DataMember]
		public bool Muted { get; set; }
		[DataMember]
		public string AssetSource { get; set; } = "none";

		public SessionDataRow ()
		{
			// A new row has a null EventId, so this always sets it to an empty string, giving
			// event_id a string value for events that never set one.
			if (string.IsNullOrWhiteSpace (EventId)) {
				EventId = string.Empty;
			}
		}

		public override string ToString ()
		{
			// Used for logging; for example, an init_end row with Success true and Timestamp 1000
			// reads "Event : init_end; Success : True; Timestamp 1000;".
			switch (Event) {
			case k_init:
			case k_app_background:
			case k_app_foreground:
				return string.Format ("Event : {0}; Timestamp {1}", Event, Timestamp);

			case k_init_end:
				return string.Format ("Event : {0}; Success : {1}; Timestamp {2};",
					Event, Success, Timestamp);

			case k_ashwid:
				return string.Format ("Event : {0}; Used : {1}; Timestamp {2};",
					Event, Success, Timestamp);

			case k_will_show_ad:
			case k_dismiss_ad:
			case k_rewarded:
			case k_ad_expired:
				return string.Format ("Event : {0}; Timestamp {1}; Event ID : {2}", Event, Timestamp, EventId);

			case k_play_ad:
				return string.Format ("Event : {0}; Timestamp {1}; Event ID : {2}; Success {3};", Event, Timestamp, EventId, Success);

			case k_load_ad:
				return string.Format ("Event : {0}; Timestamp {1}; Placement : {2};", Event, Timestamp, Placement);

			case k_load_ad_end:
				return string.Format ("Event : {0}; Timestamp {1}; Placement : {2}; Success {3}", Event, Timestamp, Placement, Success);

			case k_ad_available:
				return string.Format ("Event : {0}; Timestamp {1}; Placement : {2}; Event ID : {3}; ", Event, Timestamp, Placement, EventId);

			case k_orientation:
				return string.Format ("Event : {0}; Orientation : {1}; Timestamp {2};", Event, Orientation, Timestamp);

			case k_mute:
				return string.Format ("Event : {0}; Mute : {1}; Timestamp {2};", Event, Muted, Timestamp);

			case k_ads_cached:
				return string.Format ("Event : {0}; video_cached : {1}; Timestamp {2};",
					Event, AssetSource, Timestamp);
			}

			// Reached only when Event matches none of the listed constants, which includes null.
			throw new Exception ("Bad Event!");
		}

		public JsonObject ToJsonObject ()
		{
			// Every object carries event and timestamp; for example, a load_ad_end row also gets
			// placement_id and success.
			JsonObject jsObj = new JsonObject ();
			jsObj.Add (k_event, JsonValue.CreateStringValue (Event));
			jsObj.Add (k_timestamp, JsonValue.CreateNumberValue (Timestamp));
			AddEventSpecificJsonFields (jsObj);
			return jsObj;
		}

		/// <summary>
		/// Virtual so that a derived row type can write its own fields; this version adds at most
		/// two keys for each event kind.
		/// </summary>
		public virtual void AddEventSpecificJsonFields (JsonObject jsObj)
		{
			switch (Event) {
			case k_init:
			case k_app_background:
			case k_app_foreground:
				break;

			case k_init_end:
					jsObj.Add (k_success, JsonValue.CreateBooleanValue (Success));
				break;

			case k_ashwid:
					jsObj.Add (k_used, JsonValue.CreateBooleanValue (Success));
				break;

			case k_will_show_ad:
			case k_dismiss_ad:
			case k_rewarded:
			case k_ad_expired:
				jsObj.Add (k_eventid, JsonValue.CreateStringValue (EventId));
				break;

			case k_play_ad:
				jsObj.Add (k_eventid, JsonValue.CreateStringValue (EventId));
					jsObj.Add (k_success, JsonValue.CreateBooleanValue (Success));
				break;

			case k_load_ad:
				jsObj.Add (k_placement_id, JsonValue.CreateStringValue (Placement));
				break;

			case k_load_ad_end:
				jsObj.Add (k_placement_id, JsonValue.CreateStringValue (Placement));
					jsObj.Add (k_success, JsonValue.CreateBooleanValue (Success));
				break;

			case k_ad_available:
				jsObj.Add (k_eventid, JsonValue.CreateStringValue (EventId));
				jsObj.Add (k_placement_id, JsonValue.CreateStringValue (Placement));
				break;

			case k_orientation:
				// The key has the same name as the event constant.
				jsObj.Add (k_orientation, JsonValue.CreateStringValue (Orientation));
				break;

			case k_mute:
				jsObj.Add (k_eventid, JsonValue.CreateStringValue (EventId));
					jsObj.Add ("muted", JsonValue.CreateBooleanValue (Muted));
				break;

			case k_ads_cached:
				jsObj.Add (k_eventid, JsonValue.CreateStringValue (EventId));
					jsObj.Add ("video_cached", JsonValue.CreateStringValue (AssetSource));
				break;
			default:
				// An unknown or null Event throws here, so ToJsonObject fails for that row.
				throw new Exception ("Bad Event 2!");
			}
		}


		public object[] GetIndex (string name)
		{
			// Only the "timestamp" index is supported; any other name throws.
			if (name == k_timestamp) {
				return new object[] {
			MiscUtils.ToPrimitiveType (Timestamp)
				};
			}
			throw new NotImplementedException ("Index is not implemented");
		}

		public object GetPrimaryKey ()
		{
			return Id;
		}
	}
}
