/*
 * Declares what PluginManagerTests scans: a test PluginAttribute, plugin and non-plugin classes, a
 * descriptor type with its factory, and a temporary folder helper that the tests create, fill with
 * assembly copies and dispose.
 */
using System;
using System.Collections;
using System.IO;

namespace Tekla.Technology.Scripting.Plugins.Tests
{
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class PluginAttribute : Attribute
	{
		private string _name = null;
		private int _order = 0;

		public string Category = null;

		public PluginAttribute(string name, int order)
		{
			_name = name;
			_order = order;
		}

		public string Name
		{
			get { return _name; }
		}

		public int Order
		{
			get { return _order; }
		}

		public string Description { get; set; }
	}

	public abstract class PluginBase : MarshalByRefObject
	{
	}

	public abstract class SpecialBase : PluginBase
	{
	}

	/// <summary>
	/// Sets both a named property and a named field, so the tests can check that both come back
	/// through the scanned attribute.
	/// </summary>
	[Plugin("Alpha", 1, Description = "first", Category = "tools")]
	public class AlphaPlugin : PluginBase
	{
	}

	[Plugin("Gamma", 3)]
	public class GammaPlugin : SpecialBase
	{
	}

	// not plugins: derived from System.Object, no name, no attribute
	[Plugin("Plain", 0)]
	public class PlainPlugin
	{
	}

	[Plugin(null, 0)]
	public class UnnamedPlugin : PluginBase
	{
	}

	public class UnmarkedPlugin : PluginBase
	{
	}

	public class SpecialDescriptor : PluginDescriptor
	{
		public SpecialDescriptor(string name, string typeName, string baseTypeName, byte[] publicKey, IDictionary customAttributes)
			: base(name, typeName, baseTypeName, publicKey, customAttributes)
		{
		}

		public string Load(Invoker invoker)
		{
			// Exposes the inherited LoadInto, so the invoker test can load Gamma's assembly
			// through an invoker.
			return LoadInto(invoker);
		}
	}

	public class SpecialDescriptorFactory : IPluginDescriptorFactory
	{
		public PluginDescriptor CreatePluginDescriptor(string typeName, string baseTypeName, byte[] publicKey, IDictionary customAttributes)
		{
			PluginAttribute[] attributes = (PluginAttribute[])customAttributes[typeof(PluginAttribute)];
			// Takes the name from the first PluginAttribute that the scan recorded for the type.
			return new SpecialDescriptor(attributes[0].Name, typeName, baseTypeName, publicKey, customAttributes);
		}
	}

	/// <summary>
	/// A temporary plugin folder that holds copies of assemblies.
	/// </summary>
	public class PluginFolder : IDisposable
	{
		/// <summary>
		/// A new Guid per instance keeps concurrent folders apart; Dispose deletes the folder with
		/// all its contents.
		/// </summary>
		public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));

		public PluginFolder()
		{
			Directory.CreateDirectory(Path);
		}

		/// <returns>where the copy of the assembly file is</returns>
		public string Add(string subFolder, string assemblyFile)
		{
			// With an empty subFolder, Combine returns Path itself, so the copy lands in the root.
			string folder = System.IO.Path.Combine(Path, subFolder);
			Directory.CreateDirectory(folder);
			string location = System.IO.Path.Combine(folder, System.IO.Path.GetFileName(assemblyFile));
			// File.Copy does not overwrite, so adding the same file twice to one folder throws.
			File.Copy(assemblyFile, location);
			return location;
		}

		public void Dispose()
		{
			Directory.Delete(Path, true);
		}
	}
}
