/*
 * Immutable record grouping command items under a title, with two integer values, Columns and Col.
 */
using System.Collections.Generic;

namespace CadTools
{
	public sealed record ToolGroup(string Title, int Columns, int Col, IReadOnlyList<CommandItem> Tools);
}
