/*
 * Discovers plugins in DLLs under a base folder and keeps a name-to-assembly registry for lookups.
 * Callers first register attribute types and any descriptor factories keyed by base-class full
 * name, then call ScanPlugins. One loader is shared across the recursive walk and disposed
 * afterwards. Each DLL that yields descriptors is wrapped in a PluginAssemblyDescriptor and
 * registered all-or-nothing, so the first assembly to claim a plugin name keeps it and later
 * colliding assemblies are dropped entirely.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Collections.Generic;
using System.Security.Policy;

namespace Tekla.Technology.Scripting.Plugins
{
	public class PluginManager
	{
		private string _basePath = null;
		/// <summary>
		/// Keyed by plugin name, not by assembly: an assembly with three plugins appears under
		/// three keys.
		/// </summary>
		private Dictionary<string, PluginAssemblyDescriptor> _pluginAssemblies = new Dictionary<string, PluginAssemblyDescriptor>();
		/// <summary>
		/// Cecil-based by default; the internal property can replace it before scanning.
		/// </summary>
		private IPluginDescriptorLoaderFactory _pdlFactory = new CecilPluginDescriptorLoaderFactory();
		private Dictionary<string, IPluginDescriptorFactory> _pluginDescriptorFactories = new Dictionary<string, IPluginDescriptorFactory>();
		private Dictionary<string, Type> _customAttributeTypes = new Dictionary<string, Type>();

		public PluginManager(string basePath)
		{
			_basePath = basePath;
		}

		public string BasePath
		{
			get { return _basePath; }
		}

		/// <summary>
		/// Call this function to scan plugins in the base path and all of its sub-directories
		/// </summary>
		public void ScanPlugins()
		{
			ScanPath(_basePath, true);
		}

		[Obsolete("Will be removed because this is effectively the same as GetPlugin(name).PluginAssembly.")]
		public PluginAssemblyDescriptor GetPluginAssembly(string name)
		{
			PluginAssemblyDescriptor	pad = null;
			_pluginAssemblies.TryGetValue(name, out pad);
			return pad;
		}
		
		public PluginAssemblyDescriptor[] GetPluginAssemblies()
		{
			PluginAssemblyDescriptor[]	results = new PluginAssemblyDescriptor[_pluginAssemblies.Count];
			_pluginAssemblies.Values.CopyTo(results, 0);
			return results;
		}

		public PluginDescriptor GetPlugin(string name)
		{
			PluginAssemblyDescriptor pad = GetPluginAssembly(name);
			if (pad != null)
				return pad.GetPlugin(name);
			return null;
		}

		/// <summary>
		/// Visits each registered plugin once through its name key. The type filter tests the
		/// descriptor's own class, so passing a PluginDescriptor subclass returns only plugins
		/// built by a factory producing that subclass. A null type returns all plugins, sorted by
		/// name.
		/// </summary>
		public PluginDescriptor[] GetPlugins(Type type)
		{
			List<PluginDescriptor> results = new List<PluginDescriptor>();
			foreach (KeyValuePair<string, PluginAssemblyDescriptor> pair in _pluginAssemblies)
			{
				PluginDescriptor pd = pair.Value.GetPlugin(pair.Key);
				if (type != null && !type.IsAssignableFrom(pd.GetType())) continue;
				results.Add(pd);
			}
			results.Sort(PluginDescriptor.NameComparer);
			return results.ToArray();
		}

		public PluginDescriptor[] GetPlugins()
		{
			return GetPlugins(null);
		}

		[Obsolete("Replaced by Invoker.CreateInvoker().")]
		public Invoker GetInvoker(PluginInvokerType invokerType, PolicyLevel domainPolicy, params string[] privatePaths)
		{
			switch (invokerType)
			{
				case PluginInvokerType.AppDomain:
					return Invoker.CreateInvoker(
						InvokerType.AppDomain,
						null,
						BasePath,
						domainPolicy,
						privatePaths);

				case PluginInvokerType.Process:
					return Invoker.CreateInvoker(
						InvokerType.Process,
						InvokerChannelType.NamedPipes,
						BasePath,
						domainPolicy,
						privatePaths);
			}
			throw new System.ArgumentException("unknown PluginInvokerType", "invokerType");
		}

		#region internal

		internal IPluginDescriptorLoaderFactory PluginDescriptorLoaderFactory
		{
			get { return _pdlFactory; }
			set { _pdlFactory = value; }
		}

		/// <summary>
		/// A later registration for the same base type name replaces the earlier factory.
		/// </summary>
		public void RegisterPluginDescriptorFactory(string baseTypeName, IPluginDescriptorFactory factory)
		{
			_pluginDescriptorFactories[baseTypeName] = factory;
		}

		public IPluginDescriptorFactory GetPluginDescriptorFactory(string baseTypeName)
		{
			IPluginDescriptorFactory result = null;
			_pluginDescriptorFactories.TryGetValue(baseTypeName, out result);
			return result;
		}

		/// <summary>
		/// Keyed by full name, matching the names the loader reads from metadata; registering the
		/// same full name again replaces the type.
		/// </summary>
		public void RegisterCustomAttributeType(Type type)
		{
			if (typeof(Attribute).IsAssignableFrom(type))
			{
				_customAttributeTypes[type.FullName] = type;
			}
			else
			{
				throw new ArgumentException("Parameter must be derived from Attribute type", "type");
			}
		}

		/// <summary>
		/// Registers every Attribute-derived type the assembly defines.
		/// </summary>
		public void RegisterCustomAttributeAssembly(Assembly assembly)
		{
			Type[] exportTypes = assembly.GetTypes();

			for (int i = 0; i < exportTypes.Length; i++)
			{
				Type type = exportTypes[i];

				if (typeof(Attribute).IsAssignableFrom(type))
				{
					RegisterCustomAttributeType(type);
				}
			}
		}

		internal Type GetCustomAttributeType(string typeName)
		{
			Type type = null;
			_customAttributeTypes.TryGetValue(typeName, out type);
			return type;
		}
		#endregion

		private void ScanPath(string pathName, bool recursive)
		{
			// The loader is created once for the whole tree and disposed after the walk, after
			// which it refuses further loads.
			using (IPluginDescriptorLoader loader = _pdlFactory.GetPluginDescriptorLoader(this))
			{
				ScanPath(loader, pathName, recursive);
			}
		}

		private void ScanPath(IPluginDescriptorLoader loader, string pathName, bool recursive)
		{
			DirectoryInfo dir = new DirectoryInfo(pathName);
			// Files in a directory are handled before its subdirectories, so on a name collision a
			// DLL in a parent folder wins over one in a child folder.
			foreach (FileInfo fi in dir.GetFiles("*.dll"))
			{
				PluginDescriptor[] pluginDescriptors = null;

				// Any failure reading one file, such as a malformed DLL or a missing attribute
				// member, is written to debug output and that file is skipped.
				try
				{
					pluginDescriptors = loader.LoadPluginDescriptors(fi.FullName);
				}
				catch (Exception ex)
				{
					Debug.WriteLine(String.Format("PluginManager: {0}", ex.ToString()));
				}

				if (pluginDescriptors == null || pluginDescriptors.Length == 0)
					continue;

				Console.WriteLine("Plugin dll: {0}", fi);
				PluginAssemblyDescriptor pluginAssembly = new PluginAssemblyDescriptor(this, fi.FullName, pluginDescriptors);
				RegisterPluginAssembly(pluginAssembly);
			}

			if (recursive)
			{
				foreach (DirectoryInfo di in dir.GetDirectories())
					ScanPath(loader, di.FullName, recursive);
			}
		}

		/// <summary>
		/// Registers a plugin assembly into this plugin manager
		/// </summary>
		/// <param name="pluginAssembly"></param>
		private void RegisterPluginAssembly(PluginAssemblyDescriptor pluginAssembly)
		{
			// Checks every name before adding any, so either all of the assembly's plugins are
			// registered or none are. Names are checked in sorted order and the first collision is
			// logged; when the clash is with a name seen earlier in this same assembly, the
			// assembly itself is reported as the existing owner.
			PluginDescriptor[] descriptors = pluginAssembly.GetPlugins();
			Dictionary<string, bool> names = new Dictionary<string, bool>(descriptors.Length);
			bool collision = false;

			foreach (PluginDescriptor descriptor in descriptors)
			{
				string name = descriptor.Name;

				if (!_pluginAssemblies.ContainsKey(name) && !names.ContainsKey(name))
				{
					names.Add(name, true);
					continue;
				}

				// plugin name collision detected - don't register this plugin
				PluginAssemblyDescriptor existingPluginAssembly = null;
				if (!_pluginAssemblies.TryGetValue(name, out existingPluginAssembly))
					existingPluginAssembly = pluginAssembly;

				PluginDescriptor existingDescriptor = existingPluginAssembly.GetPlugin(name);

				Debug.WriteLine(String.Format("PluginManager: Plugin name collision avoided by skipping colliding plugin assembly"));
				Debug.WriteLine(String.Format("    - Existing  plugin \"{0}\" in \"{1}\"", existingDescriptor.Name, existingPluginAssembly.Location));
				Debug.WriteLine(String.Format("    - Colliding plugin \"{0}\" in \"{1}\"", descriptor.Name, descriptor.PluginAssembly.Location));

				collision = true;
				break;
			}

			if (!collision)
			{
				foreach (PluginDescriptor descriptor in descriptors)
				{
					_pluginAssemblies.Add(descriptor.Name, pluginAssembly);
				}
			}
		}

		/// <summary>
		/// Removes every name key belonging to the assembly.
		/// </summary>
		private void UnregisterPluginAssembly(PluginAssemblyDescriptor pluginAssembly)
		{
			foreach (PluginDescriptor pi in pluginAssembly.GetPlugins())
				_pluginAssemblies.Remove(pi.Name);
		}
	}

	public enum PluginInvokerType
	{
		AppDomain,
		Process
	}
}
