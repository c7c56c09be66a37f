using System.Windows.Controls;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Common.Core;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
  public partial class AddGoogleCalendarTimelineView : ViewControl
  {
    public AddGoogleCalendarTimelineView()
    {
      // Loads the XAML, which binds the page to the view model.
      this.InitializeComponent();
    }
  }
}
