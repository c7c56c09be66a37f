/*
 * Supplies documents only for processes that pass RangeChecks and returns null for all others.
 * Matching processes are handed to the automation retriever with their window handle. The
 * attribute sets document caching to the window-title option.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.Yandex
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.WindowTitle)]
    public class Yandex15UrlRetriever : IDocumentRetreiver
    {
        private readonly IAutomationDocumentRetreiver automationRetreiver = new AutomationYandexDocumentRetreiver();

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            if (RangeChecks.MatchesRange(application.ProcessName, application.CompanyName, application.ProductMajorVersion))
            {
                return this.automationRetreiver.GetDocumentFromProcess(application.WindowHandle);
            }

            return null;
        }
    }
}
