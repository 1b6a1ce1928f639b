/*
 * Unit tests that pin down the rules behind clock-skew classification, long-session prompt timing,
 * inactivity gap detection, language resolution, API availability state and the JSON reading of
 * server payloads, without starting any process. Each test builds its inputs in memory, calls the
 * service and asserts the outcome, so a changed assertion here marks a changed rule. Loggers are
 * NullLogger instances, and the JSON tests read case-insensitively so the server's camelCase
 * fields map onto the model properties.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using TimeTracking.Helpers;
using TimeTracking.Model;
using TimeTracking.Model.DTO;
using TimeTracking.Services;
using Xunit;

namespace TimeTracking.Tests;

/// <summary>The rules the guards, the statistics and the API mapping rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// Skew threshold passed to every classification below; the test cases sit on either side of
    /// it.
    /// </summary>
    private static readonly TimeSpan Threshold = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Builds two checkpoints from a fixed UTC start at tick count 1,000,000. The wall clock moves
    /// by wallDelta and the tick count by the monotonic delta in milliseconds, so 15 seconds gives
    /// 1,015,000. The native flag is passed through unchanged, and only the classification is
    /// returned.
    /// </summary>
    private static ClockSkewClassification Classify(TimeSpan wallDelta, TimeSpan monotonicDelta, bool native)
    {
        var previous = new ClockCheckpoint(new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc), 1_000_000);
        var current = new ClockCheckpoint(previous.UtcNow + wallDelta, previous.TickCount64 + (long)monotonicDelta.TotalMilliseconds);
        return new ClockSkewAnalyzer(NullLogger<ClockSkewAnalyzer>.Instance).Classify(previous, current, native, Threshold).Classification;
    }

    [Fact]
    public void ClockSkewAnalyzer_ClassifiesRollbackHibernationForwardJumpAndNormal()
    {
        // Here the wall clock is ten minutes behind while the tick count advanced 15 seconds,
        // which is expected to be a rollback.
        Assert.Equal(ClockSkewClassification.ClockRollback, Classify(TimeSpan.FromMinutes(-10), TimeSpan.FromSeconds(15), native: false));
        // Only this case sets native; a one-minute wall move against 15 seconds of ticks is
        // expected to be likely hibernation.
        Assert.Equal(ClockSkewClassification.LikelyHibernation, Classify(TimeSpan.FromMinutes(1), TimeSpan.FromSeconds(15), native: true));
        // Twenty minutes of wall time against 15 seconds of ticks, without native, is an
        // unexplained forward jump.
        Assert.Equal(ClockSkewClassification.UnexplainedForwardJump, Classify(TimeSpan.FromMinutes(20), TimeSpan.FromSeconds(15), native: false));
        // A one-second difference between the two clocks stays Normal.
        Assert.Equal(ClockSkewClassification.Normal, Classify(TimeSpan.FromSeconds(16), TimeSpan.FromSeconds(15), native: false));
        // A rollback within the threshold is not a clock change.
        Assert.Equal(ClockSkewClassification.Normal, Classify(TimeSpan.FromMinutes(-2), TimeSpan.FromSeconds(15), native: false));
    }

    [Fact]
    public void LongSessionPromptPolicy_PromptsOnlyForTodaysSessionAfterResumeAndAtEachLimit()
    {
        // All sessions are placed relative to this local time of day.
        var now = new DateTime(2026, 3, 4, 15, 0, 0);
        // The third argument is a resume moment, and MinValue means there was no resume. A session
        // started two hours ago is current. One from the previous day is not, one started before a
        // resume an hour ago is not, and a null start is not.
        Assert.True(LongSessionPromptPolicy.IsCurrentSession(now.AddHours(-2), now, DateTime.MinValue));
        Assert.False(LongSessionPromptPolicy.IsCurrentSession(now.AddDays(-1), now, DateTime.MinValue));
        Assert.False(LongSessionPromptPolicy.IsCurrentSession(now.AddHours(-2), now, now.AddHours(-1)));
        Assert.False(LongSessionPromptPolicy.IsCurrentSession(null, now, DateTime.MinValue));

        var limit = TimeSpan.FromHours(4);
        // With a four-hour limit the next prompt falls at the next multiple of the limit. Three
        // hours in leaves one hour, exactly four hours starts a full four-hour wait, and five
        // hours in leaves three hours until the eight-hour mark.
        Assert.Equal(TimeSpan.FromHours(1).TotalMilliseconds, LongSessionPromptPolicy.GetMillisecondsUntilNextPrompt(now.AddHours(-3), now, limit));
        Assert.Equal(limit.TotalMilliseconds, LongSessionPromptPolicy.GetMillisecondsUntilNextPrompt(now.AddHours(-4), now, limit));
        Assert.Equal(TimeSpan.FromHours(3).TotalMilliseconds, LongSessionPromptPolicy.GetMillisecondsUntilNextPrompt(now.AddHours(-5), now, limit));
        // A zero limit is expected to give 1000 ms rather than zero.
        Assert.Equal(1000, LongSessionPromptPolicy.GetMillisecondsUntilNextPrompt(now, now, TimeSpan.Zero));
    }

    [Fact]
    public void InactivityGapDetector_FindsTheActivityBeforeALongBreakAndForgetsIt()
    {
        var detector = new InactivityGapDetector(NullLogger<InactivityGapDetector>.Instance);
        var start = new DateTime(2026, 3, 4, 22, 0, 0);
        // A single timestamp, or the ten-minute gap between minutes 0 and 10, is not a break of
        // over 20 minutes.
        detector.AddTimestamp(start);
        Assert.False(detector.HasBreakLongerThan(TimeSpan.FromMinutes(20), out _));
        detector.AddTimestamp(start.AddMinutes(10));
        // The 35-minute gap from minute 10 to minute 45 exceeds the break, so the timestamp before
        // it is reported and the stored timestamps are expected to be cleared.
        detector.AddTimestamp(start.AddMinutes(45));
        Assert.True(detector.HasBreakLongerThan(TimeSpan.FromMinutes(20), out var previous));
        Assert.Equal(start.AddMinutes(10), previous);
        Assert.Empty(detector.GetTimestamps());

        // Eight timestamps one minute apart leave six, with minutes 0 and 1 dropped, so the list
        // starts at minute 2.
        for (int i = 0; i < 8; i++) detector.AddTimestamp(start.AddMinutes(i));
        Assert.Equal(6, detector.GetTimestamps().Count);
        Assert.Equal(start.AddMinutes(2), detector.GetTimestamps().First());
    }

    [Fact]
    public void LocalizationService_ResolvesLanguageAndFallsBackToPolishThenToTheKey()
    {
        var localization = new LocalizationService();
        // Null and unsupported codes fall back to Polish. Input is trimmed, matched regardless of
        // case and reduced to its language part, so " EN-us " gives en.
        Assert.Equal("pl", localization.ResolveLanguageCode(null));
        Assert.Equal("en", localization.ResolveLanguageCode(" EN-us "));
        Assert.Equal("pl", localization.ResolveLanguageCode("de"));

        var changes = 0;
        localization.OnLanguageChanged += () => changes++;
        // en_GB and en resolve to the same language, so only the first call raises
        // OnLanguageChanged.
        localization.SetLanguage("en_GB");
        localization.SetLanguage("en");
        Assert.Equal(1, changes);
        Assert.Equal("Username", localization["Login.Username"]);
        // A key with no entry comes back unchanged.
        Assert.Equal("Missing.Key", localization["Missing.Key"]);

        // After switching back, texts are Polish and CurrentCultureInfo keeps the full pl-PL name.
        localization.SetLanguage("pl-PL");
        Assert.Equal("Nazwa użytkownika", localization["Login.Username"]);
        Assert.Equal("pl-PL", localization.CurrentCultureInfo.Name);
    }

    [Fact]
    public void ApiCommunicationState_KeepsTheNewestAvailabilityAndCountsSynchronizations()
    {
        var state = new ApiCommunicationState();
        var changes = 0;
        state.Changed += () => changes++;

        // The older request is a synchronization, so IsSynchronizing holds while it is open, and
        // IsOnline stays null until a request completes.
        var older = state.BeginRequest(isSynchronization: true);
        var newer = state.BeginRequest(isSynchronization: false);
        Assert.True(state.IsSynchronizing);
        Assert.Null(state.IsOnline);

        // The newer request completes first as online. The older one then completing as offline is
        // expected not to override it, and closing the synchronization clears IsSynchronizing.
        state.CompleteRequest(newer, false, online: true);
        state.CompleteRequest(older, true, online: false);
        Assert.True(state.IsOnline);
        Assert.False(state.IsSynchronizing);

        // A completion with unknown availability (null) keeps the last known value. Three Changed
        // notifications are expected across the three begin/complete pairs.
        var unknown = state.BeginRequest(false);
        state.CompleteRequest(unknown, false, online: null);
        Assert.True(state.IsOnline);
        Assert.Equal(3, changes);
    }

    [Fact]
    public void JsonConverters_ReadServerDatesAndEmptyAdditionalParams()
    {
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // The three notifications give additionalParams as an object, as an empty array and as
        // null.
        var root = JsonSerializer.Deserialize<NotificationRoot>("""
            {"newReminders":1,"items":[
              {"id":1,"notificationType":200,"checked":0,"element":"comment","notificationDateWithTime":"2026-03-04 08:15:00","additionalParams":{"taskId":5,"revisionId":7,"item":"9"}},
              {"id":2,"notificationType":100,"checked":0,"element":"task","notificationDateWithTime":"2026-03-05 10:00:00","additionalParams":[]},
              {"id":3,"notificationType":100,"checked":1,"element":"task","notificationDateWithTime":"2026-03-06 10:00:00","additionalParams":null}]}
            """, options);
        // Server dates in the space-separated date-time form are read as plain DateTimes.
        Assert.Equal(new DateTime(2026, 3, 4, 8, 15, 0), root.Items[0].NotificationDateWithTime);
        // The URL is built from taskId, revisionId and item.
        Assert.Equal("dashboard?task=5&revision=7&item=9", root.Items[0].Url);
        // An empty array still yields a non-null parameter object, while null stays null and gives
        // an empty URL.
        Assert.NotNull(root.Items[1].AdditionalParams);
        Assert.Null(root.Items[2].AdditionalParams);
        Assert.Equal(string.Empty, root.Items[2].Url);
        // Only unchecked items count, so the third item is skipped despite being later; the first
        // is earlier, which leaves the second item's date as the latest unread.
        Assert.Equal(new DateTime(2026, 3, 5, 10, 0, 0), root.GetLastUnreadNotificationDate());

        // A date in another format, or additionalParams given as a string, is expected to fail
        // with JsonException.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<Notification>("""{"notificationDateWithTime":"04.03.2026"}""", options));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<Notification>("""{"additionalParams":"x"}""", options));

        // The report's serverDateTime string is expected to surface as
        // ServerDateTime.ServerLastDateTime.
        var report = JsonSerializer.Deserialize<WorkTimeReportRouteRootDTO>("""{"workingTimeArray":["1"],"serverDateTime":"2026-03-04 10:00:00"}""", options);
        Assert.Equal(new DateTime(2026, 3, 4, 10, 0, 0), report.ServerDateTime.ServerLastDateTime);
    }

    [Fact]
    public void WorkingTimeDTO_ReadsTheLegacyDateShapesAndRevisionField()
    {
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // The items cover three shapes. The first has flat startDateTime and stopDate strings. The
        // second has startDate as an object holding dateTime and stopDate as an array whose null
        // entry is skipped. The third has an object without dateTime and a null stopDate.
        var items = JsonSerializer.Deserialize<List<WorkingTimeDTO>>("""
            [{"revisionId":3,"startDateTime":"2026-03-04 08:00:00","stopDate":"2026-03-04 09:00:00"},
             {"revision":4,"startDate":{"dateTime":"2026-03-04 10:00:00"},"stopDate":[null,{"dateTime":"2026-03-04 11:00:00"}]},
             {"revision":5,"startDate":{"date":"x"},"stopDate":null}]
            """, options);
        // The revision number is read from either revisionId or revision.
        Assert.Equal((3, "2026-03-04 08:00:00", "2026-03-04 09:00:00"), (items[0].GetRevisionId(), items[0].GetStartDateTimeRaw(), items[0].GetStopDateTimeRaw()));
        Assert.Equal((4, "2026-03-04 10:00:00", "2026-03-04 11:00:00"), (items[1].GetRevisionId(), items[1].GetStartDateTimeRaw(), items[1].GetStopDateTimeRaw()));
        // Neither the object without dateTime nor a null stop yields a raw string.
        Assert.Null(items[2].GetStartDateTimeRaw());
        Assert.Null(items[2].GetStopDateTimeRaw());
    }
}
