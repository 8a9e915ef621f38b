/*
 * Immutable command entries, each with a name, a command, a description and a highlight flag.
 */
namespace CadTools
{
	public sealed record CommandItem(string Name, string Cmd, string Desc, bool Highlight = false)
	{
		/// <summary>
		/// Leaves Cmd null, builds Desc by appending a fixed suffix to the name, and sets Highlight
		/// to false.
		/// </summary>
		public static CommandItem Create(string name) => new CommandItem(name, null, name + "功能", false);
	}
}
