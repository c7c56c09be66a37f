/*
 * Code-behind for the wizard page view; it only loads the page's XAML-defined layout.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
	using Finkit.ManicTime.Client.Main.Views;
	
	public partial class AddExchangeCalendarSourceTimelineView : ViewControl
	{
		public AddExchangeCalendarSourceTimelineView()
		{
			InitializeComponent();
		}
	}
}
