/*
 * Identifies Visio processes by executable path and, for them, reads the active document's full
 * path from the running Visio application through COM, returning it as a DocumentInfo. COM
 * references obtained along the way are released before returning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.Visio
{
	[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Unlimited)]
	public partial class VisioRetriever : DocumentRetreiverBase
	{
		private const uint RpcServerCallRetryLater = 2147549450u;

		/// <summary>
		/// Matches case-insensitively, so a path ending in VISIO.EXE also qualifies.
		/// </summary>
		protected override bool CheckForProcess(ApplicationInfo application)
		{
			return application.ProcessPath.EndsWith("visio.exe", StringComparison.InvariantCultureIgnoreCase);
		}
		/// <summary>
		/// The application argument is ignored; data comes from whichever Visio instance the
		/// active-object lookup returns.
		/// </summary>
		protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
		{
			return GetDocumentInfo();
		}

		private DocumentInfo GetDocumentInfo()
		{
			dynamic visio = null;
			dynamic document = null;
			try
			{
				visio = ReflectionDynamicWrapperExtension.GetActiveObject("Visio.Application");
				document = ReflectionDynamicWrapperExtension.AsReflectionDynamic(visio).ActiveDocument;
				dynamic fullName = ReflectionDynamicWrapperExtension.AsReflectionDynamic(document).FullName;
				// A null or empty full name yields no document info.
				if (string.IsNullOrEmpty(fullName))
					return null;

				DocumentInfo documentInfo = new DocumentInfo();
				// For C:\Docs\plan.vsdx, Name becomes plan.vsdx while RelatedInformation keeps the
				// full path.
				documentInfo.Name = Path.GetFileName(fullName);
				documentInfo.RelatedInformation = fullName;
				documentInfo.Type = "Visio";

				return documentInfo;
			}
			finally
			{
				// Releases the document reference, then the application object.
				if (document != null)
					Marshal.ReleaseComObject(document);
				if (visio != null)
					Marshal.ReleaseComObject(visio);
			}
		}

		private readonly Dictionary<string, DocumentInfo> documentInfos = new Dictionary<string, DocumentInfo>();
	}
}
