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
/// Labels as they are; names and paths in double quotes.
/// </summary>
internal class StringFormatter : IStringFormatter
{
	public string WrapLabel(string label) => label;

	public string WrapName(string name) => $"\"{name}\"";

	public string WrapPath(string path) => $"\"{path}\"";
}
