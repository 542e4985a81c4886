using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using EvtaNia.Shared.Settings;
using Xunit;

// The program's singletons (DI, SettingsManager) and prefs.db are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvtaNia.Tests
{
	internal static class Setup
	{
		[ModuleInitializer]
		internal static void Init()
		{
			// Test-only switch of the SecureBlackbox stand-in's licence check.
			SBUtils.__Global.TestsOnlyAcceptAnyKey = true;
			// WPF does not exist on this runtime, yet loading EvtaNia's navigation interface (generic
			// constraints on Window) and App (derived from Application) needs PresentationFramework.
			// The runtime gets an empty one naming just those two classes; no WPF code runs in tests.
			var shim = EmptyWpf();
			AssemblyLoadContext.Default.Resolving += (context, name) => name.Name == "PresentationFramework" ? shim : null;
			// A fresh prefs.db in the state after the first-start migration (which needs the
			// printer list, not available here).
			Directory.SetCurrentDirectory(AppContext.BaseDirectory);
			foreach (var f in Directory.GetFiles(".", "prefs*.db"))
				File.Delete(f);
			new SettingsDbProvider().SetSettings("USEDB", "1");
		}

		static Assembly EmptyWpf()
		{
			var builder = new PersistedAssemblyBuilder(new AssemblyName("PresentationFramework"), typeof(object).Assembly);
			var module = builder.DefineDynamicModule("PresentationFramework");
			foreach (var type in new[] { "System.Windows.Application", "System.Windows.Window" })
				module.DefineType(type, TypeAttributes.Public | TypeAttributes.Class).CreateType();
			var stream = new MemoryStream();
			builder.Save(stream);
			stream.Position = 0;
			return AssemblyLoadContext.Default.LoadFromStream(stream);
		}
	}
}
