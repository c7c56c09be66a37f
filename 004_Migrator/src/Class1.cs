/// <summary>
/// Wraps labels, names and paths as text.
/// </summary>
internal interface IStringFormatter
{
	string WrapLabel(string label);

	string WrapName(string name);

	string WrapPath(string path);
}

/// <summary>
/// Start position paired with a depth.
/// </summary>
internal struct Span
{
	/// <summary>
	/// Fields are mutable; assigning a Span copies both, and default is zero.
	/// </summary>
	public int Start;

	public int Depth;
}

/// <summary>
/// Labels as they are; names and paths in double quotes.
/// </summary>
internal class StringFormatter : IStringFormatter
{
	public string WrapLabel(string label) => label;

	public string WrapName(string name) => $"\"{name}\"";

	public string WrapPath(string path) => $"\"{path}\"";
}
