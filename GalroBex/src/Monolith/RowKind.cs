/*
 * Lists the six kinds a row can be, from Header through Up.
 */
namespace Monolith;

internal enum RowKind
{
    Header,

    Link,

    Entry,

    Group,
    Action,
    Up
}
