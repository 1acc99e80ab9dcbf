/*
 * Groups the descriptors found in one plugin DLL under that file's path. Construction attaches
 * itself as the context of each descriptor and indexes them by plugin name. PluginManager then
 * uses that index both to register names and to answer lookups.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Tekla.Technology.Scripting.Plugins
{
	public class PluginAssemblyDescriptor
	{
		#region Construct 
		private PluginManager _pluginManager = null;

		private string _assemblyLocation = null;


		private Dictionary<string, PluginDescriptor> _pluginDescriptors = new Dictionary<string, PluginDescriptor>();

		internal PluginAssemblyDescriptor(PluginManager pluginManager, string assemblyLocation, PluginDescriptor[] plugins)
		{
			_pluginManager = pluginManager;
			_assemblyLocation = assemblyLocation;

			foreach (PluginDescriptor item in plugins)
			{
				item.RegisterContext(this);
				// Dictionary.Add throws when two descriptors share a name.
				_pluginDescriptors.Add(item.Name, item);
			}
		}
		#endregion

		#region Get
		public PluginManager PluginManager
		{
			get { return _pluginManager; }
		}

		public string LocalName
		{
			// For a file named Foo.Bar.dll this gives Foo.Bar.
			get { return Path.GetFileNameWithoutExtension(_assemblyLocation); }
		}


		public string Location
		{
			get { return _assemblyLocation; }
		}
		#endregion

		#region Methods


		public PluginDescriptor GetPlugin(string name)
		{
			PluginDescriptor item = null;
			_pluginDescriptors.TryGetValue(name, out item);
			return item;
		}

		public PluginDescriptor[] GetPlugins()
		{
			PluginDescriptor[] results = new PluginDescriptor[_pluginDescriptors.Count];
			_pluginDescriptors.Values.CopyTo(results, 0);
			// Returns a fresh array sorted by name with the invariant comparer, so callers may
			// modify it.
			Array.Sort(results, PluginDescriptor.NameComparer);
			return results;
		}
		#endregion // Methods
	}
}
