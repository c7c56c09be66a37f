/*
 * One selectable calendar in the wizard's list. Each setter returns early when the value is
 * unchanged, so PropertyChanged fires only on real changes.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class OutlookCalendarModelItem : INotifyPropertyChanged
    {
        private bool isChecked;
        public bool IsChecked { get { return isChecked; } set { if (isChecked == value) return; isChecked = value; OnPropertyChanged("IsChecked"); } }

        private OutlookCalendarFolder outlookCalendarFolder;
        public OutlookCalendarFolder OutlookCalendarFolder { get { return outlookCalendarFolder; } set { if (outlookCalendarFolder == value) return; outlookCalendarFolder = value; OnPropertyChanged("OutlookCalendarFolder"); } }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The empty default handler lets OnPropertyChanged raise the event without a null check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }
}
