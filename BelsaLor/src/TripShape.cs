/*
 * Lists three trip shapes, numbered 0 to 2 in declaration order.
 */
namespace BelsaLor;

public enum TripShape
{
    Trip,
    Flights,
    Both,
}
