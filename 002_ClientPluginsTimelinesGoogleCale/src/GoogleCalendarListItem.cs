namespace ClientPlugins.Timelines.GoogleCalendar
{
  /// <summary>
  /// One calendar of the signed-in account, checkable in the wizard's list.
  /// </summary>
  public class GoogleCalendarListItem
  {
    public string Id { get; set; }

    public string Name { get; set; }

    public bool IsChecked { get; set; }
  }
}
