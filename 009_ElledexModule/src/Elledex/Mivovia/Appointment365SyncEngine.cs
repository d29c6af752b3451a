/*
 * Reads and writes the signed-in user's Microsoft 365 calendars through Microsoft Graph for a
 * DevExpress scheduler sync interface. The constructor makes sure the shared MSAL provider is
 * initialized, then builds one Graph client whose tokens come from that provider. Every request in
 * the class goes through that client. The reading methods are async and limited by a page length.
 * The event-writing methods block on Graph calls until they finish. The explicit interface members
 * forward to the public methods, except TryUpdateEvent and the calendar-id InsertEvent, which
 * carry their own logic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Azure.Core;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using DevExpress.XtraScheduler;
using DevExpress.Utils;

namespace Elledex.Mivovia
{
	public class Appointment365SyncEngine : DevExpress.XtraScheduler.Microsoft365Calendar.IOutlookEngine
	{
		private readonly GraphServiceClient _graphClient;


		/// <summary>
		/// InitializeIfNeeded has to run before MsalProvider.Instance is read, because Instance
		/// throws until a client exists; it may block while configuration is read.
		/// </summary>
		public Appointment365SyncEngine()
		{
			MsalProvider.InitializeIfNeeded();
			_graphClient = MsalProvider.Instance.CreateGraphClient();
		}

		/// <summary>
		/// Asks for the combined sign-in and calendar scopes, so an interactive login can appear if
		/// silent acquisition fails.
		/// </summary>
		public async Task<string> GetAccessTokenAsync()
		{
			var result = await MsalProvider.Instance.GetLoginResultAsync().ConfigureAwait(false);
			return result.AccessToken;
		}

		/// <summary>
		/// Returns only the first page of at most pageLength calendars; any next link is not
		/// followed.
		/// </summary>
		public async Task<List<Calendar>> GetCalendarsAsync(int pageLength = 100)
		{
			var calendars = await _graphClient.Me.Calendars.GetAsync(cfg =>
			{
				cfg.QueryParameters.Top = pageLength;
			}).ConfigureAwait(false);

			return calendars.Value.ToList();
		}

		/// <summary>
		/// Both bounds are recomputed on every read, so the window moves with the clock. For
		/// example, a read in mid-May gives a window from mid-February to mid-November.
		/// </summary>
		public static DateTime SyncStartUtc => DateTime.UtcNow.AddMonths(-3);
		public static DateTime SyncEndUtc => DateTime.UtcNow.AddMonths(6);
		/// <summary>
		/// Set only by GetAllEventsFromCalendarAsync and null before its first call; it wraps the
		/// same list that call returns.
		/// </summary>
		public IReadOnlyList<Event> LastCalendarViewResult { get; private set; }


		public async Task<List<Event>> GetAllEventsFromCalendarAsync(string calendarId, int pageLength = 100)
		{
			var allEvents = new List<Event>();

			var page = await _graphClient.Me
				.Calendars[calendarId]
				.CalendarView
				.GetAsync(requestConfiguration =>
				{
					// The "o" format gives ISO 8601 round-trip text with a trailing Z for these
					// UTC values; calendarView needs both bounds.
					requestConfiguration.QueryParameters.StartDateTime = SyncStartUtc.ToString("o");
					requestConfiguration.QueryParameters.EndDateTime = SyncEndUtc.ToString("o");
					requestConfiguration.QueryParameters.Top = pageLength;
				})
				.ConfigureAwait(false);

			allEvents.AddRange(page.Value);

			// The next link already carries the original query, so later pages need no parameters
			// set again; pages are appended until no link is returned.
			while (!string.IsNullOrEmpty(page.OdataNextLink))
			{
				page = await _graphClient.Me
					.Calendars[calendarId]
					.CalendarView
					.WithUrl(page.OdataNextLink)
					.GetAsync()
					.ConfigureAwait(false);

				allEvents.AddRange(page.Value);
			}

			// An ordinal set of the ids already present, so series masters that appear in the view
			// are not fetched a second time.
			var existingIds = allEvents
				.Select(e => e.Id)
				.ToHashSet(StringComparer.Ordinal);

			// missing series templates from instances
			var missingMasterIds = allEvents
				.Where(e =>
					(e.Type == EventType.Occurrence || e.Type == EventType.Exception) &&
					!string.IsNullOrEmpty(e.SeriesMasterId))
				.Select(e => e.SeriesMasterId)
				.Distinct(StringComparer.Ordinal)
				.Where(id => !existingIds.Contains(id))
				.ToList();

			// Fetches each missing master once and appends it at the end. For example, five
			// occurrences sharing an absent master M cause one fetch of M. A failed fetch is
			// swallowed, so one bad reference does not stop the rest of the sync.
			foreach (var masterId in missingMasterIds)
			{
				try
				{
					var master = await _graphClient.Me
						.Calendars[calendarId]
						.Events[masterId]
						.GetAsync()
						.ConfigureAwait(false);

					if (master != null)
					{
						allEvents.Add(master);
						existingIds.Add(master.Id);
					}
				}
				catch
				{
					// ignore broken references
				}
			}
			LastCalendarViewResult = allEvents.AsReadOnly();
			return allEvents;
		}

		/// <summary>
		/// Returns a single page for the given range, with no next-link paging and no series
		/// masters added.
		/// </summary>
		public async Task<List<Event>> GetCalendarViewAsync(
				string calendarId,
				DateTime startTime,
				DateTime endTime,
				int pageLength = 100)
		{
			var response = await _graphClient.Me
					.Calendars[calendarId]
					.CalendarView
					.GetAsync(requestConfiguration =>
					{
						requestConfiguration.QueryParameters.StartDateTime = startTime.ToString("o");
						requestConfiguration.QueryParameters.EndDateTime = endTime.ToString("o");
						requestConfiguration.QueryParameters.Top = pageLength;
					})
					.ConfigureAwait(false);

			return response.Value.ToList();
		}


		/// <summary>
		/// Lists the instances of the given series master that fall in the range, and returns only
		/// the first page.
		/// </summary>
		public async Task<List<Event>> GetOccurrencesFromTemplateAsync(
				string eventId,
				DateTime startTime,
				DateTime endTime,
				int pageLength = 100)
		{
			var response = await _graphClient.Me
					.Events[eventId]
					.Instances
					.GetAsync(requestConfiguration =>
					{
						requestConfiguration.QueryParameters.StartDateTime = startTime.ToString("o");
						requestConfiguration.QueryParameters.EndDateTime = endTime.ToString("o");
						requestConfiguration.QueryParameters.Top = pageLength;
					})
					.ConfigureAwait(false);

			return response.Value.ToList();
		}



		/// <summary>
		/// ev.Calendar must be set because its Id picks the target calendar; only the new server Id
		/// is written back into ev.
		/// </summary>
		public void InsertEvent(ref Event ev)
		{
			var result = _graphClient.Me
					.Calendars[ev.Calendar.Id]
					.Events
					.PostAsync(ev).GetAwaiter().GetResult();
			ev.Id = result.Id;
		}


		/// <summary>
		/// Targets the user's default calendar whatever ev.Calendar holds.
		/// </summary>
		public void UpdateEventInPersonalCalendar(ref Event ev)
		{
			var result = _graphClient.Me.Calendar.Events[ev.Id].PatchAsync(ev).GetAwaiter().GetResult();
		}

		public void UpdateEvent(ref Event ev)
		{
			var result = _graphClient.Me
					.Calendars[ev.Calendar.Id]
					.Events[ev.Id]
					.PatchAsync(ev).GetAwaiter().GetResult();
		}

		/// <summary>
		/// The calendar comes from the argument rather than from ev.Calendar.
		/// </summary>
		public void UpdateEvent(ref Event ev, string calenderID)
		{
			var result = _graphClient.Me
					.Calendars[calenderID]
					.Events[ev.Id]
					.PatchAsync(ev).GetAwaiter().GetResult();
		}

		/// <summary>
		/// Deletes through /me/events, so no calendar id is needed.
		/// </summary>
		public void DeleteEvent(string eventId)
		{
			_graphClient.Me.Events[eventId].DeleteAsync().GetAwaiter().GetResult();
		}


		/// <summary>
		/// Any exception from the patch turns into false instead of reaching the caller.
		/// </summary>
		bool DevExpress.XtraScheduler.Microsoft365Calendar.IOutlookEngine.TryUpdateEvent(ref Event @event, string calendarId)
		{
			try
			{
				var result = _graphClient.Me.Calendars[calendarId].Events[@event.Id].PatchAsync(@event).GetAwaiter().GetResult();
				return true;
			}
			catch { return false; }

		}

		/// <summary>
		/// Replaces the caller's event with the server's response, so the caller sees the new Id
		/// and the fields the server set.
		/// </summary>
		void DevExpress.XtraScheduler.Microsoft365Calendar.IOutlookEngine.InsertEvent(ref Event @event, string calendarId)
		{
			var result = _graphClient.Me
					.Calendars[calendarId]
					.Events
					.PostAsync(@event).GetAwaiter().GetResult();
			@event = result;
		}



		public async Task<Calendar> GetPersonalCalendar()
		{
			return await _graphClient.Me.Calendar.GetAsync().ConfigureAwait(false);
		}



		public Event GetEvent(string calenderID, string eventid)
		{
			var cal = _graphClient.Me.Calendars[calenderID].GetAsync().GetAwaiter().GetResult();
			return _graphClient.Me.Calendars[calenderID].Events[eventid].GetAsync().GetAwaiter().GetResult();
		}

		


		#region IOutlookEngine

		/// <summary>
		/// These members forward unchanged to the public methods above.
		/// </summary>
		Task<List<Calendar>> DevExpress.XtraScheduler.Microsoft365Calendar.IOutlookEngine.GetCalendarsAsync(int pageLength)
		{
			return GetCalendarsAsync(pageLength);
		}



		Task<List<Event>> DevExpress.XtraScheduler.Microsoft365Calendar.IOutlookEngine.GetAllEventsFromCalendarAsync(string calendarId, int pageLength)
		{
			return GetAllEventsFromCalendarAsync(calendarId, pageLength);
		}

		Task<List<Event>> DevExpress.XtraScheduler.Microsoft365Calendar.IOutlookEngine.GetOccurrencesFromTemplateAsync(string eventId, DateTime startTime, DateTime endTime, int pageLength)
		{
			return GetOccurrencesFromTemplateAsync(eventId, startTime, endTime, pageLength);
		}

		Task<List<Event>> DevExpress.XtraScheduler.Microsoft365Calendar.IOutlookEngine.GetCalendarViewAsync(string calendarId, DateTime startTime, DateTime endTime, int pageLength)
		{
			return GetCalendarViewAsync(calendarId, startTime, endTime, pageLength);
		}
		#endregion
	}
}
