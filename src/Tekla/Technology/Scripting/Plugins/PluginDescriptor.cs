/*
 * Describes one plugin type found in a DLL: its plugin name, its type and direct base type names,
 * the verified public key and the rebuilt custom attributes. The owning PluginAssemblyDescriptor
 * attaches itself through RegisterContext, and LoadInto relies on that link to hand the DLL's path
 * to an Invoker. Subclasses created by registered factories can carry extra data through the
 * protected fields.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Policy;
using System.Security.Permissions;

namespace Tekla.Technology.Scripting.Plugins
{
	public class PluginDescriptor
	{
		[NonSerialized]
		protected PluginAssemblyDescriptor _pluginAssembly = null;

		protected string _name = null;

		protected string _typeName = null;

		protected string _baseTypeName = null;

		protected byte[] _publicKey = null;

		protected byte[] _publicKeyToken = null;

		/// <summary>
		/// Maps each registered attribute type to a typed array of its instances, as built by the
		/// Cecil loader.
		/// </summary>
		protected IDictionary _customAttributes = null;

		#region Construct
		
		public PluginDescriptor(string name, string typeName, string baseTypeName, byte[] publicKey, IDictionary customAttributes)
		{
			_name = name;
			_typeName = typeName;
			_baseTypeName = baseTypeName;
			_publicKey = publicKey;
			_customAttributes = customAttributes;
		}
		#endregion

		#region Get
		public string Name
		{
			get { return _name; }
		}

		public PluginAssemblyDescriptor PluginAssembly
		{
			get { return _pluginAssembly; }
		}

		public string TypeName
		{
			get { return _typeName; }
		}

		public string BaseTypeName
		{
			get { return _baseTypeName; }
		}

		public IDictionary CustomAttributes
		{
			get { return _customAttributes; }
		}
		
		public Byte[] PublicKey
		{
			get { return _publicKey; }
		}

		public byte[] PublicKeyToken
		{
			// Derives the standard .NET public key token lazily and caches it: the last 8 bytes of
			// the key's SHA-1 hash, reversed. For a 20-byte hash, bytes 12 to 19 are copied and
			// their order flipped. With no key, the token stays null.
			get
			{
				if (_publicKey != null && _publicKeyToken == null)
				{
					SHA1 sha1 = SHA1.Create();
					byte[] hash = sha1.ComputeHash(_publicKey);

					_publicKeyToken = new byte[8];
					Array.Copy(hash, hash.Length - _publicKeyToken.Length, _publicKeyToken, 0, _publicKeyToken.Length);
					Array.Reverse(_publicKeyToken);

					sha1.Clear();
				}
				return _publicKeyToken;
			}
		}

		internal static IComparer<PluginDescriptor> NameComparer
		{
			// Creates a new comparer on each call, ordering by Name with culture-invariant string
			// comparison.
			get { return new PluginNameComparer(); }
		}

		#endregion // Get

		#region Methods

		internal void RegisterContext(PluginAssemblyDescriptor pluginAssembly)
		{
			_pluginAssembly = pluginAssembly;
		}

		/// <summary>
		/// Requires RegisterContext to have run first, otherwise PluginAssembly is null.
		/// </summary>
		protected string LoadInto(Invoker invoker)
		{
			return invoker.LoadFrom(PluginAssembly.Location);
		}

		/// <returns>Plugin.Name string</returns>
		public override string ToString()
		{
			return _name;
		}

		#endregion // Methods

		#region Comparers
		private class PluginNameComparer : IComparer<PluginDescriptor>
		{
			#region IComparer Members

			public int Compare(PluginDescriptor x, PluginDescriptor y)
			{
				return Comparer.DefaultInvariant.Compare(x.Name, y.Name);
			}
			#endregion
		}
		#endregion

	}
}
