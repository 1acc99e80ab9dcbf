/*
 * Example: scans the folder named on the command line for plugins, prints each plugin found and
 * loads each plugin's assembly through an AppDomain invoker and a Process invoker.
 * A plugin is a class that derives from a class other than System.Object and carries
 * [ScanPlugins.Plugin("name")]: a plugin dll declares its own ScanPlugins.PluginAttribute.
 */
using System;
using System.IO;
using Tekla.Technology.Scripting.Plugins;

namespace ScanPlugins
{
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class PluginAttribute : Attribute
	{
		private string _name = null;

		public PluginAttribute(string name)
		{
			_name = name;
		}

		public string Name
		{
			get { return _name; }
		}
	}

	internal class Program
	{
		private static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("usage: ScanPlugins.exe FOLDER");
				return 2;
			}

			PluginManager pluginManager = new PluginManager(Path.GetFullPath(args[0]));
			pluginManager.RegisterCustomAttributeType(typeof(PluginAttribute));
			pluginManager.ScanPlugins();

			Invoker domainInvoker = Invoker.CreateInvoker(InvokerType.AppDomain, null, pluginManager.BasePath, null);
			Invoker processInvoker = Invoker.CreateInvoker(InvokerType.Process, InvokerChannelType.NamedPipes, pluginManager.BasePath, null);

			foreach (PluginDescriptor plugin in pluginManager.GetPlugins())
			{
				Console.WriteLine("plugin {0}: type {1}, base type {2}, assembly {3}", plugin.Name, plugin.TypeName, plugin.BaseTypeName, plugin.PluginAssembly.Location);
				Console.WriteLine("  AppDomain invoker loaded {0}", domainInvoker.LoadFrom(plugin.PluginAssembly.Location));
				Console.WriteLine("  Process invoker loaded {0}", processInvoker.LoadFrom(plugin.PluginAssembly.Location));
			}
			return 0;
		}
	}
}
