/*
 * Persists session event rows in a per-namespace database table and hands them back oldest first.
 * Initialize must finish before AddEvent proceeds, because AddEvent awaits the m_ready signal that
 * Initialize completes; if the database could not be opened, AddEvent drops the row. AddEvent
 * saves a row and counts the table under a lock on m_table, then raises m_onMaxRecordsReached once
 * the count reaches the limit. GetAllRecordsAndClear empties the table under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DraleRel.shared.Models.SessionData.Events;

namespace DraleRel.shared.Models.SessionData
{

	internal class SessionDataDatabase : ModelBase
	{
		private DbInstance m_db;
		private DbTable<SessionDataRow> m_table;
		public event EventHandler m_onMaxRecordsReached;
		/// <summary>
		/// Completed by Initialize, true once m_db and m_table are open; AddEvent calls made before
		/// then wait on it rather than using m_db and m_table before they are set.
		/// </summary>
		private TaskCompletionSource<bool> m_ready = new TaskCompletionSource<bool> ();
		private int m_maxNumRecords = 1000;

		public SessionDataDatabase (string nameSpace)
			: base (nameSpace)
		{
		}

		internal void SetRecordLimit (int limit)
		{
			m_maxNumRecords = limit;
		}

		internal long GetRecordLimit ()
		{
			return m_maxNumRecords;
		}

		protected override void SetupLog ()
		{
			m_log = InstanceManager.Environemnt [m_nameSpace].GetLogger<SessionDataDatabase> ();
		}

		internal async Task Initialize ()
		{

			if (!this.IsInitialized) {
				this.IsInitialized = await SetupDatabase ();
				m_ready.SetResult (this.IsInitialized);
			}
		}

		private async Task<bool> SetupDatabase ()
		{
			// Errors while opening the database are logged and not rethrown; false tells Initialize
			// that the instance is not ready.
			return await Task.Run (async () => {

				try {
					m_db = await InstanceManager.Environemnt [m_nameSpace].GetDbSafeAsync ();
					m_table = InstanceManager.Environemnt [m_nameSpace].GetTableSafe<SessionDataRow> ();
					return true;
				} catch (Exception ex) {
					m_log.Error (ex.ToString());
					return false;
				}
			});
		}

		public async void AddEvent (SessionDataRow sessionEvent, bool checkForMaxRecords = true)
		{
			if (!await m_ready.Task) {
				return;
			}
			if (string.IsNullOrWhiteSpace (sessionEvent.Event)) {
				m_log.Error ("Session Data Record couldn't be saved because it doesn't have an Event.");
				return;
			}
			if (sessionEvent.Timestamp == 0) {
				m_log.Error ("Session Data Record couldn't be saved because it doesn't have a valid Timestamp.");
				return;
			}
			int count = 0;
			await m_db.BulkWriteAsync (() => {
				lock(m_table)
				{
					m_table.Save(sessionEvent);
					// The count is read inside the same lock as the save, so it includes the row
					// just written.
					count = m_table.Count ();
				}
			});
			// With the default limit of 1000, the signal fires on the 1000th save and on every
			// save after it until the table is cleared.
			if (checkForMaxRecords && count >= m_maxNumRecords) {
				OnMaxNumRecordsStored ();
			}
		}

		public async Task<List<SessionDataRow>> GetAllRecordsAndClear ()
		{
			List<SessionDataRow> allRecords = new List<SessionDataRow> ();
			if (IsInitialized) {
				int count = 0;
				m_db.BulkWrite (() => {
					lock (m_table) {
						allRecords = m_table.IndexQuery<long> ("timestamp").ToList ();
						count = allRecords.Count;
						m_table.Purge ();
						// With a limit of 1000 and 1200 stored rows, the 200 newest are saved
						// again without the limit check, and the oldest 1000 are returned; a
						// limit of zero or less returns every row.
						if (m_maxNumRecords > 0 && count > m_maxNumRecords) {
							for (int i = m_maxNumRecords; i < allRecords.Count; i++) {
								AddEvent (allRecords [i], false);
							}
							allRecords = allRecords.GetRange (0, m_maxNumRecords);
						}
					}
				});
			}
			return allRecords;
		}

		internal void ClearAllRecords ()
		{
			if (!IsInitialized) {
				return;
			}
			m_db.BulkWrite (() => {
				lock (m_table) {
					m_table.Purge ();
				}
			});
		}

		public void OnMaxNumRecordsStored ()
		{
			try {
				// A limit of zero or less turns the signal off.
				if (m_maxNumRecords <= 0) {
					return;
				}
				m_onMaxRecordsReached?.Invoke(this, EventArgs.Empty);
			} catch (Exception ex) {
				m_log.Error(ex.ToString());
			}
		}
	}
}
