/*
 * Six row kinds, numbered from zero: header, link, entry, group, action, up.
 */
namespace Monolith;

internal enum RowKind
{
	Header = 0,
	Link = 1,
	Entry = 2,
	Group = 3,
	Action = 4,
	Up = 5,
}
