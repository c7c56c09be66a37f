/// <summary>
/// Declares an empty internal class that contains no members.
/// </summary>
internal class Module1
{
}
