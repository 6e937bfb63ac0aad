// Stand-in for the Google Calendar v3 client (the package Google.Apis.Calendar.v3 is not served
// here). It holds only what BelsaLor's GoogleSync.cs calls. Each request is a real Calendar REST
// call through the served Google.Apis BaseClientService, so the credential, retries, the
// serializer and GoogleApiException all come from Google.Apis.
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Calendar.v3;

/// <summary>The Calendar API: its events and calendars.</summary>
public class CalendarService : BaseClientService
{
    public CalendarService(Initializer initializer) : base(initializer)
    {
        Events = new EventsResource(this);
        Calendars = new CalendarsResource(this);
    }

    public EventsResource Events { get; }
    public CalendarsResource Calendars { get; }

    public override string Name => "calendar";
    public override string BaseUri => BaseUriOverride ?? "https://www.googleapis.com/calendar/v3/";
    public override string BasePath => "calendar/v3/";
    public override IList<string> Features => Array.Empty<string>();

    /// <summary>The OAuth scopes this client asks for.</summary>
    public static class Scope
    {
        /// <summary>Calendars this app created, and their events.</summary>
        public const string CalendarAppCreated = "https://www.googleapis.com/auth/calendar.app.created";
    }
}

/// <summary>One Calendar request: its REST path and verb, and the path parameters it fills.</summary>
public abstract class CalendarRequest<TResponse> : ClientServiceRequest<TResponse>
{
    private readonly string _method, _path, _verb;
    private readonly object? _body;

    protected CalendarRequest(IClientService service, string method, string path, string verb, object? body = null)
        : base(service)
    {
        (_method, _path, _verb, _body) = (method, path, verb, body);
        InitParameters();
    }

    public override string MethodName => _method;
    public override string RestPath => _path;
    public override string HttpMethod => _verb;
    protected override object? GetBody() => _body;

    /// <summary>Registers a parameter, so Google.Apis puts it in the path or the query.</summary>
    protected void Add(string name, string type, bool required = false)
        => RequestParameters.Add(name, new Parameter { Name = name, ParameterType = type, IsRequired = required });
}

/// <summary>calendars/{calendarId}/events.</summary>
public class EventsResource
{
    private readonly IClientService _service;
    public EventsResource(IClientService service) => _service = service;

    public ListRequest List(string calendarId) => new(_service, calendarId);
    public InsertRequest Insert(Event body, string calendarId) => new(_service, body, calendarId);
    public UpdateRequest Update(Event body, string calendarId, string eventId) => new(_service, body, calendarId, eventId);
    public DeleteRequest Delete(string calendarId, string eventId) => new(_service, calendarId, eventId);

    public class ListRequest : CalendarRequest<Events>
    {
        public ListRequest(IClientService service, string calendarId)
            : base(service, "list", "calendars/{calendarId}/events", "GET")
        {
            CalendarId = calendarId;
            Add("calendarId", "path", true);
            Add("privateExtendedProperty", "query");
            Add("maxResults", "query");
            Add("pageToken", "query");
            Add("showDeleted", "query");
        }

        [RequestParameter("calendarId", RequestParameterType.Path)] public string CalendarId { get; }
        [RequestParameter("privateExtendedProperty", RequestParameterType.Query)] public Repeatable<string>? PrivateExtendedProperty { get; set; }
        [RequestParameter("maxResults", RequestParameterType.Query)] public int? MaxResults { get; set; }
        [RequestParameter("pageToken", RequestParameterType.Query)] public string? PageToken { get; set; }
        [RequestParameter("showDeleted", RequestParameterType.Query)] public bool? ShowDeleted { get; set; }
    }

    public class InsertRequest : CalendarRequest<Event>
    {
        public InsertRequest(IClientService service, Event body, string calendarId)
            : base(service, "insert", "calendars/{calendarId}/events", "POST", body)
        {
            CalendarId = calendarId;
            Add("calendarId", "path", true);
        }

        [RequestParameter("calendarId", RequestParameterType.Path)] public string CalendarId { get; }
    }

    public class UpdateRequest : CalendarRequest<Event>
    {
        public UpdateRequest(IClientService service, Event body, string calendarId, string eventId)
            : base(service, "update", "calendars/{calendarId}/events/{eventId}", "PUT", body)
        {
            (CalendarId, EventId) = (calendarId, eventId);
            Add("calendarId", "path", true);
            Add("eventId", "path", true);
        }

        [RequestParameter("calendarId", RequestParameterType.Path)] public string CalendarId { get; }
        [RequestParameter("eventId", RequestParameterType.Path)] public string EventId { get; }
    }

    public class DeleteRequest : CalendarRequest<string>
    {
        public DeleteRequest(IClientService service, string calendarId, string eventId)
            : base(service, "delete", "calendars/{calendarId}/events/{eventId}", "DELETE")
        {
            (CalendarId, EventId) = (calendarId, eventId);
            Add("calendarId", "path", true);
            Add("eventId", "path", true);
        }

        [RequestParameter("calendarId", RequestParameterType.Path)] public string CalendarId { get; }
        [RequestParameter("eventId", RequestParameterType.Path)] public string EventId { get; }
    }
}

/// <summary>calendars/{calendarId}.</summary>
public class CalendarsResource
{
    private readonly IClientService _service;
    public CalendarsResource(IClientService service) => _service = service;

    public GetRequest Get(string calendarId) => new(_service, calendarId);
    public InsertRequest Insert(Data.Calendar body) => new(_service, body);

    public class GetRequest : CalendarRequest<Data.Calendar>
    {
        public GetRequest(IClientService service, string calendarId)
            : base(service, "get", "calendars/{calendarId}", "GET")
        {
            CalendarId = calendarId;
            Add("calendarId", "path", true);
        }

        [RequestParameter("calendarId", RequestParameterType.Path)] public string CalendarId { get; }
    }

    public class InsertRequest : CalendarRequest<Data.Calendar>
    {
        public InsertRequest(IClientService service, Data.Calendar body)
            : base(service, "insert", "calendars", "POST", body) { }
    }
}
