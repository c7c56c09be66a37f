/*
 * Finds the active document of a desktop application by creating its COM object and reading
 * members through late-bound C# dynamic call sites. CheckForProcess matches the process name.
 * GetDocumentInfo then creates the object from a ProgID, wraps it, reads a document member, wraps
 * that, reads a path member and builds a DocumentInfo from the path. Every member name comes from
 * Strings.Lookup. The call sites are built once in the nested cache class and reused on every
 * call, and the COM object goes to a Marshal method in a finally block whenever it was created.
 */
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Plugins.AutoDeskInventor
{
	[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.CacheForAllProcesses)]
	public class InventorRetriever : DocumentRetreiverBase
	{
		private const uint RpcServerCallRetryLater = 2147549450u;

		private readonly Dictionary<string, DocumentInfo> _cache = new Dictionary<string, DocumentInfo>();

		protected override bool CheckForProcess(ApplicationInfo application)
		{
			// Ordinal comparison that ignores case, so a process name that differs only in letter
			// case still matches.
			return application.ProcessName.Equals(Strings.Lookup(8512), StringComparison.OrdinalIgnoreCase);
		}

		protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
		{
			// The passed application info is ignored; the document comes from whatever instance
			// COM activation returns.
			return GetActiveDocumentInfo();
		}

		private DocumentInfo GetActiveDocumentInfo()
		{
			// Declared outside the try so the finally block can see it; if creation throws, it
			// stays null and the release step is skipped.
			object application = null;
			try
			{
				// If the ProgID is not registered, GetTypeFromProgID returns null and
				// CreateInstance throws; the exception reaches the caller after the finally block
				// runs.
				application = Activator.CreateInstance(Type.GetTypeFromProgID(Strings.Lookup(8537)));
				// A static method of ReflectionDynamicWrapperExtension, bound by name at runtime,
				// wraps the COM object, and a member read on the wrapper yields the document.
				object document = GetMember(CallSiteCache.GetDocumentSite, InvokeStatic(CallSiteCache.WrapApplicationSite, typeof(ReflectionDynamicWrapperExtension), application));
				// The same static method (same looked-up name as WrapApplicationSite) is applied to
				// the document, then a member read yields the path object.
				object path = GetMember(CallSiteCache.GetPathSite, InvokeStatic(CallSiteCache.WrapDocumentSite, typeof(ReflectionDynamicWrapperExtension), document));
				// The path goes to a looked-up static method of string, and the result is tested
				// with dynamic truthiness; when it is true, null is returned instead of a
				// DocumentInfo.
				if (IsTrue(CallSiteCache.IsTrueSite, InvokeStatic(CallSiteCache.CheckPathSite, typeof(string), path)))
				{
					return null;
				}
				DocumentInfo documentInfo = new DocumentInfo();
				// The name comes from the path through a looked-up static method of Path and is
				// then converted to string dynamically; a failed conversion throws
				// RuntimeBinderException.
				documentInfo.DocumentName = ConvertToString(CallSiteCache.NameToStringSite, InvokeStatic(CallSiteCache.NameFromPathSite, typeof(Path), path));
				documentInfo.DocumentPath = ConvertToString(CallSiteCache.PathToStringSite, path);
				documentInfo.DocumentIconUrl = Strings.Lookup(8617);
				return documentInfo;
			}
			finally
			{
				// Evaluates application != null dynamically before testing the result, so the
				// release runs only when creation succeeded, on the null-return, normal and
				// exception paths alike.
				if (IsTrue(CallSiteCache.IsNotNullSite, CallSiteCache.NotNullSite.Target(CallSiteCache.NotNullSite, application, null)))
				{
					// ResultDiscarded binding, so whatever the looked-up Marshal method returns is
					// dropped.
					CallSiteCache.InvokeMarshalSite.Target(CallSiteCache.InvokeMarshalSite, typeof(Marshal), application);
				}
			}
		}

		private static object InvokeStatic(CallSite<Func<CallSite, Type, object, object>> site, Type type, object argument)
		{
			return site.Target(site, type, argument);
		}

		private static object GetMember(CallSite<Func<CallSite, object, object>> site, object target)
		{
			return site.Target(site, target);
		}

		private static bool IsTrue(CallSite<Func<CallSite, object, bool>> site, object value)
		{
			// The value's runtime type decides how IsTrue is applied.
			return site.Target(site, value);
		}

		private static string ConvertToString(CallSite<Func<CallSite, object, string>> site, object value)
		{
			return site.Target(site, value);
		}

		/// <summary>
		/// Static readonly fields are initialized once, on first use, so each site keeps its
		/// binding cache across calls; sites built by the same factory are separate instances with
		/// separate caches.
		/// </summary>
		private static class CallSiteCache
		{
			public static readonly CallSite<Func<CallSite, Type, object, object>> WrapApplicationSite = CreateStaticInvoke(Strings.Lookup(8565));

			public static readonly CallSite<Func<CallSite, object, object>> GetDocumentSite = CreateGetMember(Strings.Lookup(8550));

			public static readonly CallSite<Func<CallSite, Type, object, object>> WrapDocumentSite = CreateStaticInvoke(Strings.Lookup(8565));

			public static readonly CallSite<Func<CallSite, object, object>> GetPathSite = CreateGetMember(Strings.Lookup(8562));

			public static readonly CallSite<Func<CallSite, Type, object, object>> CheckPathSite = CreateStaticInvoke(Strings.Lookup(8583));

			public static readonly CallSite<Func<CallSite, object, bool>> IsTrueSite = CreateIsTrue();

			public static readonly CallSite<Func<CallSite, Type, object, object>> NameFromPathSite = CreateStaticInvoke(Strings.Lookup(8597));

			public static readonly CallSite<Func<CallSite, object, string>> NameToStringSite = CreateToString();

			public static readonly CallSite<Func<CallSite, object, string>> PathToStringSite = CreateToString();

			/// <summary>
			/// Binds != between a dynamic operand and a constant one; the null passed at the call
			/// site is that constant.
			/// </summary>
			public static readonly CallSite<Func<CallSite, object, object, object>> NotNullSite = CallSite<Func<CallSite, object, object, object>>.Create(Binder.BinaryOperation(CSharpBinderFlags.None, ExpressionType.NotEqual, typeof(InventorRetriever), new[]
			{
				CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
				CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.Constant, null)
			}));

			public static readonly CallSite<Func<CallSite, object, bool>> IsNotNullSite = CreateIsTrue();

			public static readonly CallSite<Action<CallSite, Type, object>> InvokeMarshalSite = CallSite<Action<CallSite, Type, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, Strings.Lookup(8633), null, typeof(InventorRetriever), StaticArguments()));

			private static CSharpArgumentInfo[] StaticArguments()
			{
				// First argument is the type itself, flagged static with its compile-time type
				// used; second is the dynamic value.
				return new[]
				{
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
				};
			}

			private static CSharpArgumentInfo[] DynamicArgument()
			{
				return new[]
				{
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
				};
			}

			private static CallSite<Func<CallSite, Type, object, object>> CreateStaticInvoke(string name)
			{
				// InventorRetriever is the binder's context type, which sets what member
				// accessibility the runtime binding allows.
				return CallSite<Func<CallSite, Type, object, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.None, name, null, typeof(InventorRetriever), StaticArguments()));
			}

			private static CallSite<Func<CallSite, object, object>> CreateGetMember(string name)
			{
				return CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(CSharpBinderFlags.None, name, typeof(InventorRetriever), DynamicArgument()));
			}

			private static CallSite<Func<CallSite, object, bool>> CreateIsTrue()
			{
				return CallSite<Func<CallSite, object, bool>>.Create(Binder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.IsTrue, typeof(InventorRetriever), DynamicArgument()));
			}

			private static CallSite<Func<CallSite, object, string>> CreateToString()
			{
				return CallSite<Func<CallSite, object, string>>.Create(Binder.Convert(CSharpBinderFlags.None, typeof(string), typeof(InventorRetriever)));
			}
		}
	}
}
