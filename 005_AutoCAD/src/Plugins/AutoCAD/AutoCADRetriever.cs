/*
 * Reports the drawing open in AutoCAD as document info for application tracking. CheckForProcess
 * picks processes by name. GetDocumentInfo then attaches to the AutoCAD COM application, reads the
 * active document's name and fills a DocumentInfo, releasing the COM reference on every path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.AutoCAD
{
	[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.SameForAllProcesses)]
	public class AutoCADRetriever : DocumentRetreiverBase
	{
		const uint RpcServerCallRetryLater = 0x8001010A;

		protected override bool CheckForProcess(ApplicationInfo application)
		{
			// A case-insensitive substring match, so any application name containing "AcWin"
			// qualifies.
			return application.GetApplicationName().Contains("AcWin", StringComparison.OrdinalIgnoreCase);
		}

		protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
		{
			// The application argument is unused, so the result always comes from the AutoCAD COM
			// object.
			return GetInfo();
		}

		private DocumentInfo GetInfo()
		{
			dynamic autoCad = null;
			try
			{
				autoCad = ComHelper.GetActiveObject("AutoCAD.Application");
				dynamic activeDocument = ReflectionDynamicWrapperExtension.AsReflectionDynamic(autoCad).ActiveDocument;
				dynamic dwgName = ReflectionDynamicWrapperExtension.AsReflectionDynamic(activeDocument).Name;
				// A missing or empty name returns null instead of a document.
				if (string.IsNullOrEmpty(dwgName))
				{
					return null;
				}

				var documentInfo = new DocumentInfo();
				// For "plan.dwg", Name becomes "plan" while File keeps the full string.
				documentInfo.Name = Path.GetFileNameWithoutExtension(dwgName);
				documentInfo.File = dwgName;
				documentInfo.Service = "AutoCAD";
				return documentInfo;
			}
			finally
			{
				// With no catch, COM failures propagate after this cleanup, and autoCad stays null
				// if attaching failed.
				if (autoCad != null)
				{
					Marshal.ReleaseComObject(autoCad);
				}
			}
		}

		private readonly Dictionary<string, DocumentInfo> documents = new Dictionary<string, DocumentInfo>();

	}
}
