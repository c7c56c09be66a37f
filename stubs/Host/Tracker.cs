// Stand-in for the host's application tracker: what it knows of the active window, the document
// and status services that plug-ins register, and the base class of document retrievers.
using System;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class ActiveProcess
    {
        public string ProcessName { get; set; }
        public int ProcessId { get; set; }
        public string ExecutableName { get; set; }
        public string ProcessPath { get; set; }
        public string CompanyName { get; set; }
        public int? ProductMajorVersion { get; set; }

        public string GetApplicationName() => ProcessName ?? ExecutableName ?? string.Empty;
    }

    public class ApplicationInfo : ActiveProcess
    {
        public string WindowTitle { get; set; }
        public IntPtr WindowHandle { get; set; }
    }

    public class DocumentInfo
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string File { get; set; }
        public string Type { get; set; }
        public string Service { get; set; }
        public string RelatedInformation { get; set; }
        public string Title { get; set; }
        public string DocumentName { get; set; }
        public string DocumentType { get; set; }
        public string DocumentGroupName { get; set; }
        public string DocumentPath { get; set; }
        public string DocumentIconUrl { get; set; }
        public string FullUri { get; set; }
        public string Domain { get; set; }
        public string Authority { get; set; }
    }

    /// <summary>
    /// A document found for a window, valid while the window's process and title stay the same.
    /// </summary>
    public class DocumentCache
    {
        private readonly ApplicationInfo _application;

        public DocumentCache(ApplicationInfo application, DocumentInfo document, DocumentCacheOption option)
        {
            _application = application;
            Document = document;
        }

        public DocumentInfo Document { get; }

        public bool IsValid => Document != null;

        public bool Compare(ApplicationInfo application) =>
            application.ProcessId == _application.ProcessId && application.WindowTitle == _application.WindowTitle;
    }

    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    public enum ApplicationStatus
    {
        Open,
        Idle,
        Private,
        Other
    }

    public interface IApplicationStatusProvider
    {
        ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle);
    }

    public enum DocumentCacheOption
    {
        WindowTitle,
        Unlimited,
        SameForAllProcesses,
        CacheForAllProcesses,
        RequiresApplicationSpecificCache,
        BindToWindowProcess
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }
    }

    public interface IAutomationDocumentRetreiver
    {
        DocumentInfo GetDocumentFromProcess(IntPtr windowHandle);

        bool TestRules(IntPtr windowHandle);
    }

    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        protected Logger Logger { get; } = new Logger();

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            return CheckForProcess(application) ? GetDocumentInfo(application) : null;
        }

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo GetDocumentInfo(ApplicationInfo application);
    }
}
