/*
 * Checks PluginManager against temporary folders that hold copies of this test assembly, whose
 * plugin classes are in Plugins.cs. Each test registers attribute types or assemblies and
 * descriptor factories before calling ScanPlugins, then reads the descriptors back. The invoker
 * test also loads the scanned assembly through an AppDomain or Process invoker, and the last test
 * checks how PERWAPI.SourceFile instances are shared.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Security.Policy;
using Xunit;

namespace Tekla.Technology.Scripting.Plugins.Tests
{
	public class PluginManagerTests
	{
		/// <summary>
		/// Copies of this file keep the assembly identity but change the path, and the load checks
		/// below rely on that.
		/// </summary>
		private static readonly string TestAssembly = typeof(PluginAttribute).Assembly.Location;

		private static string[] Names(PluginDescriptor[] plugins)
		{
			return plugins.Select(plugin => plugin.Name).ToArray();
		}

		[Fact]
		public void ScanPluginsReadsPluginClassesFromTheDllsOfAllFoldersWithoutLoadingThem()
		{
			using (PluginFolder folder = new PluginFolder())
			{
				string location = folder.Add("sub", TestAssembly);
				// Has a dll name but no assembly image, so the scan must pass over it without
				// failing.
				File.WriteAllText(Path.Combine(folder.Path, "NotDotNet.dll"), "not an assembly");

				PluginManager pluginManager = new PluginManager(folder.Path);
				pluginManager.RegisterCustomAttributeType(typeof(PluginAttribute));
				pluginManager.ScanPlugins();

				Assert.Equal(new[] { "Alpha", "Gamma" }, Names(pluginManager.GetPlugins()));
				Assert.Null(pluginManager.GetPlugin("Plain"));

				PluginDescriptor alpha = pluginManager.GetPlugin("Alpha");
				Assert.Equal(typeof(AlphaPlugin).FullName, alpha.TypeName);
				Assert.Equal(typeof(PluginBase).FullName, alpha.BaseTypeName);
				Assert.Null(alpha.PublicKey);

				// Keyed by attribute type and holding an array; Alpha's one attribute gives back
				// its constructor arguments, its named property and its named field.
				PluginAttribute attribute = Assert.Single((PluginAttribute[])alpha.CustomAttributes[typeof(PluginAttribute)]);
				Assert.Equal("Alpha", attribute.Name);
				Assert.Equal(1, attribute.Order);
				Assert.Equal("first", attribute.Description);
				Assert.Equal("tools", attribute.Category);

				// Alpha and Gamma are in one copied file, so Gamma's assembly must be the same
				// object that Alpha points to.
				PluginAssemblyDescriptor pluginAssembly = pluginManager.GetPluginAssembly("Gamma");
				Assert.Same(pluginAssembly, alpha.PluginAssembly);
				Assert.Contains(pluginAssembly, pluginManager.GetPluginAssemblies());
				Assert.Equal(location, pluginAssembly.Location);
				Assert.Equal(Path.GetFileNameWithoutExtension(location), pluginAssembly.LocalName);
				Assert.Equal(new[] { "Alpha", "Gamma" }, Names(pluginAssembly.GetPlugins()));
				Assert.Same(alpha, pluginAssembly.GetPlugin("Alpha"));

				// Dynamic assemblies are skipped because reading Location on them throws
				// NotSupportedException.
				Assert.DoesNotContain(AppDomain.CurrentDomain.GetAssemblies(), assembly => !assembly.IsDynamic && assembly.Location == location);
			}
		}

		[Fact]
		public void ScanPluginsSkipsAWholeAssemblyWhosePluginNameIsTaken()
		{
			using (PluginFolder folder = new PluginFolder())
			{
				// Both copies declare Alpha and Gamma, and the check below expects every kept
				// assembly to be the root copy.
				string first = folder.Add("", TestAssembly);
				folder.Add("sub", TestAssembly);

				PluginManager pluginManager = new PluginManager(folder.Path);
				pluginManager.RegisterCustomAttributeAssembly(typeof(PluginAttribute).Assembly);
				pluginManager.ScanPlugins();

				Assert.Equal(new[] { "Alpha", "Gamma" }, Names(pluginManager.GetPlugins()));
				Assert.All(pluginManager.GetPluginAssemblies(), pluginAssembly => Assert.Equal(first, pluginAssembly.Location));
			}
		}

		[Fact]
		public void RegisteredDescriptorFactoryMakesTheDescriptorsOfItsBaseType()
		{
			using (PluginFolder folder = new PluginFolder())
			{
				folder.Add("", TestAssembly);

				PluginManager pluginManager = new PluginManager(folder.Path);
				pluginManager.RegisterCustomAttributeType(typeof(PluginAttribute));
				// Keyed by SpecialBase's full name, so Gamma, which derives from it, gets a
				// SpecialDescriptor, while Alpha, based on PluginBase, gets the default.
				pluginManager.RegisterPluginDescriptorFactory(typeof(SpecialBase).FullName, new SpecialDescriptorFactory());
				pluginManager.ScanPlugins();

				Assert.Equal(new[] { "Gamma" }, Names(pluginManager.GetPlugins(typeof(SpecialDescriptor))));
				Assert.IsType<SpecialDescriptor>(pluginManager.GetPlugin("Gamma"));
				Assert.IsType<PluginDescriptor>(pluginManager.GetPlugin("Alpha"));
			}
		}

		[Fact]
		public void RegisterCustomAttributeTypeRefusesATypeThatIsNoAttribute()
		{
			// The folder is never scanned, so only the check that string is no Attribute runs.
			Assert.Throws<ArgumentException>(() => new PluginManager(".").RegisterCustomAttributeType(typeof(string)));
		}

		[Theory]
		[InlineData(PluginInvokerType.AppDomain)]
		[InlineData(PluginInvokerType.Process)]
		public void InvokerLoadsThePluginAssemblyAwayFromTheCaller(PluginInvokerType invokerType)
		{
			using (PluginFolder folder = new PluginFolder())
			{
				folder.Add("sub", TestAssembly);
				string notAssembly = Path.Combine(folder.Path, "NotDotNet.dll");
				File.WriteAllText(notAssembly, "not an assembly");

				PluginManager pluginManager = new PluginManager(folder.Path);
				pluginManager.RegisterCustomAttributeType(typeof(PluginAttribute));
				pluginManager.RegisterPluginDescriptorFactory(typeof(SpecialBase).FullName, new SpecialDescriptorFactory());
				pluginManager.ScanPlugins();

				// The private path sub holds the copy; the invoker lives in another AppDomain or
				// process, so the caller gets a proxy.
				Invoker invoker = pluginManager.GetInvoker(invokerType, PolicyLevel.CreateAppDomainLevel(), "sub");
				Assert.True(RemotingServices.IsTransparentProxy(invoker));

				SpecialDescriptor gamma = (SpecialDescriptor)pluginManager.GetPlugin("Gamma");
				Assert.Equal(typeof(GammaPlugin).Assembly.FullName, gamma.Load(invoker));
				// The BadImageFormatException raised inside the invoker reaches the caller across
				// that boundary.
				Assert.Throws<BadImageFormatException>(() => invoker.LoadFrom(notAssembly));
			}
		}

		[Fact]
		public void GetSourceFileSharesOneInstanceForAnEqualNameAndGuids()
		{
			Guid language = Guid.NewGuid();
			Guid vendor = Guid.NewGuid();
			Guid document = Guid.NewGuid();

			// An equal name and all three equal Guids give the shared instance; a different name
			// or a different document Guid gives another.
			PERWAPI.SourceFile sourceFile = PERWAPI.SourceFile.GetSourceFile("a.cs", language, vendor, document);
			Assert.Same(sourceFile, PERWAPI.SourceFile.GetSourceFile("a.cs", language, vendor, document));
			Assert.NotSame(sourceFile, PERWAPI.SourceFile.GetSourceFile("b.cs", language, vendor, document));
			Assert.NotSame(sourceFile, PERWAPI.SourceFile.GetSourceFile("a.cs", language, vendor, Guid.NewGuid()));
		}
	}
}
