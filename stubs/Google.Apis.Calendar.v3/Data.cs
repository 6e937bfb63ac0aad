// Stand-in for the Google Calendar v3 client's data classes (see CalendarService.cs): only the
// fields GoogleSync.cs reads or writes, named as the Calendar REST API names them in JSON.
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data;

public class Calendar
{
    [JsonProperty("id")] public string? Id { get; set; }
    [JsonProperty("summary")] public string? Summary { get; set; }
}

/// <summary>One page of an events list.</summary>
public class Events
{
    [JsonProperty("items")] public IList<Event>? Items { get; set; }
    [JsonProperty("nextPageToken")] public string? NextPageToken { get; set; }
}

public class Event
{
    [JsonProperty("id")] public string? Id { get; set; }
    [JsonProperty("summary")] public string? Summary { get; set; }
    [JsonProperty("description")] public string? Description { get; set; }
    [JsonProperty("location")] public string? Location { get; set; }
    [JsonProperty("transparency")] public string? Transparency { get; set; }
    [JsonProperty("start")] public EventDateTime? Start { get; set; }
    [JsonProperty("end")] public EventDateTime? End { get; set; }
    [JsonProperty("extendedProperties")] public ExtendedPropertiesData? ExtendedProperties { get; set; }
    [JsonProperty("reminders")] public RemindersData? Reminders { get; set; }

    public class ExtendedPropertiesData
    {
        [JsonProperty("private")] public IDictionary<string, string>? Private__ { get; set; }
    }

    public class RemindersData
    {
        [JsonProperty("useDefault")] public bool? UseDefault { get; set; }
        [JsonProperty("overrides")] public IList<EventReminder>? Overrides { get; set; }
    }
}

/// <summary>An all-day "yyyy-MM-dd" date, or an RFC 3339 time with its offset.</summary>
public class EventDateTime
{
    [JsonProperty("date")] public string? Date { get; set; }
    [JsonProperty("dateTime")] public string? DateTimeRaw { get; set; }

    [JsonIgnore]
    public DateTimeOffset? DateTimeDateTimeOffset
    {
        get => DateTimeOffset.TryParse(DateTimeRaw, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d : null;
        set => DateTimeRaw = value?.ToString("yyyy-MM-dd'T'HH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture);
    }
}

public class EventReminder
{
    [JsonProperty("method")] public string? Method { get; set; }
    [JsonProperty("minutes")] public int? Minutes { get; set; }
}
