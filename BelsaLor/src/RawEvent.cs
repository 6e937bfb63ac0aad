/*
 * Pairs a CalEvent with an optional RRule string, ExDates and RDates lists, and an optional
 * RecurrenceId.
 */
namespace BelsaLor;

public sealed record RawEvent(CalEvent Event, string? RRule,
    IReadOnlyList<DateTime> ExDates, IReadOnlyList<DateTime> RDates, DateTime? RecurrenceId);
