namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
	using Oblatix.CyveTor.Client.Main.Views;
	
	public partial class AddExchangeCalendarSourceTimelineView : ViewControl
	{
		/// <summary>
		/// Code-behind only loads the XAML; all page logic lives in the view model.
		/// </summary>
		public AddExchangeCalendarSourceTimelineView()
		{
			InitializeComponent();
		}
	}
}
