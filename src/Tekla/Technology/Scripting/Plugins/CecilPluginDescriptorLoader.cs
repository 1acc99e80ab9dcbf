/*
 * Reads a plugin DLL's metadata with Mono.Cecil and turns qualifying types into PluginDescriptor
 * objects. PluginManager gets a loader through the factory and calls LoadPluginDescriptors once
 * per file. Each call verifies the strong-name signature to decide whether to pass on the public
 * key. It then rebuilds the registered custom attributes of every top-level type as live instances
 * and hands them to the descriptor factory registered for the type's direct base class. Attribute
 * types and descriptor factories must be registered on the manager before loading, since both are
 * looked up on every call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Mono.Cecil;

namespace Tekla.Technology.Scripting.Plugins
{
	internal class CecilPluginDescriptorLoaderFactory : IPluginDescriptorLoaderFactory
	{
		public IPluginDescriptorLoader GetPluginDescriptorLoader(PluginManager pluginManager)
		{
			return new CecilPluginDescriptorLoader(pluginManager);
		}
	}

	internal class CecilPluginDescriptorLoader : IPluginDescriptorLoader, IDisposable
	{
		/// <summary>
		/// Native strong-name check from the .NET Framework runtime; with forced verification it
		/// returns true only when the file's signature verifies.
		/// </summary>
		[DllImport("mscoree.dll",
			 EntryPoint = "StrongNameSignatureVerificationEx",
			 CharSet = CharSet.Unicode)]
		private static extern bool StrongNameSignatureVerificationEx(
			 String wszFilePath,
			 bool fForceVerification,
			 ref bool pfWasVerified);

		private PluginManager _pluginManager = null;
		/// <summary>
		/// Resolver that also searches the manager's base path, so references sitting beside the
		/// plugins can be resolved while Cecil reads a file.
		/// </summary>
		private DefaultAssemblyResolver _assemblyResolver = null;

		internal CecilPluginDescriptorLoader(PluginManager pluginManager)
		{
			if (pluginManager == null)
				throw new ArgumentNullException("pluginManager");

			_pluginManager = pluginManager;

			_assemblyResolver = new DefaultAssemblyResolver();
			_assemblyResolver.AddSearchDirectory(pluginManager.BasePath);
		}

		/// <summary>
		/// Only drops the manager reference; any later LoadPluginDescriptors call then throws
		/// ObjectDisposedException.
		/// </summary>
		public void Dispose()
		{
			_pluginManager = null;
		}

		public PluginDescriptor[] LoadPluginDescriptors(string fileName)
		{
			if (_pluginManager == null)
				throw new ObjectDisposedException(typeof(CecilPluginDescriptorLoader).Name);

			List<PluginDescriptor> pluginDescriptors = new List<PluginDescriptor>();
			
			Mono.Cecil.AssemblyDefinition assemblyDef = Mono.Cecil.AssemblyDefinition.ReadAssembly(fileName, new ReaderParameters { AssemblyResolver = _assemblyResolver });
			Mono.Cecil.ModuleDefinition moduleDef = assemblyDef.MainModule;

			// The key is captured before the name's PublicKey is cleared on the next line; it is
			// null unless the signature verified.
			byte[] publicKey = GetPublicKey(assemblyDef, fileName);
			assemblyDef.Name.PublicKey = null;

			// Cecil's Types lists only top-level types, so nested classes are never examined.
			foreach (TypeDefinition typeDef in moduleDef.Types)
			{
				// skip types with no base type
				if (typeDef.BaseType == null)
					continue;

				// skip types with System.Object as base type
				if (typeDef.BaseType.FullName == typeof(Object).FullName)
					continue;

				string typeName = typeDef.FullName;
				// Factories are looked up by the direct base class name only, so a class deriving
				// from a plugin base through an intermediate class gets the default factory.
				string baseTypeName = typeDef.BaseType.FullName;

				Dictionary<Type, Array> customAttributes = GetCustomAttributes(typeDef);

				// select appropriate descriptor factory
				// if there is no such factory, use default one
				IPluginDescriptorFactory pluginDescriptorFactory = _pluginManager.GetPluginDescriptorFactory(baseTypeName);
					
				if (pluginDescriptorFactory == null)
					pluginDescriptorFactory = new PluginDescriptorFactory();

				PluginDescriptor pluginDescriptor = pluginDescriptorFactory.CreatePluginDescriptor(typeName, baseTypeName, publicKey, customAttributes);

				// skip types with no associated PluginDescriptor
				if (pluginDescriptor == null)
					continue;
					
				pluginDescriptors.Add(pluginDescriptor);
			}

			return pluginDescriptors.ToArray();
		}

		/// <summary>
		/// Builds one live instance per registered attribute on the type by invoking its
		/// constructor with the stored arguments, then setting named properties and fields by
		/// reflection. An unknown property or field name throws, which makes the caller abandon the
		/// whole file. Instances are grouped by attribute type, and a type with no registered
		/// attributes yields an empty dictionary.
		/// </summary>
		private Dictionary<Type, Array> GetCustomAttributes(TypeDefinition typeDef)
		{
			Dictionary<Type, ArrayList> customAttributeBuffer = new Dictionary<Type, ArrayList>();

			foreach (CustomAttribute customAttrDef in typeDef.CustomAttributes)
			{
				// skip unregistered custom attributes
				Type attrType = _pluginManager.GetCustomAttributeType(customAttrDef.Constructor.DeclaringType.FullName);
				if (attrType == null)
					continue;

				// extract constructor arguments
				object[] ctorArgs = new object[customAttrDef.ConstructorArguments.Count];
				for (int i = 0; i < ctorArgs.Length; i++)
					ctorArgs[i] = customAttrDef.ConstructorArguments[i].Value;

				// create custom attribute instance
				object customAttr = Activator.CreateInstance(attrType, ctorArgs);
				if (customAttr == null)
					throw new NullReferenceException(String.Format("Cannot create instance of type {0}.", attrType.FullName));

				// load custom attribute properties
				foreach (CustomAttributeNamedArgument nameValuePair in customAttrDef.Properties)
				{
					string name = nameValuePair.Name;

					System.Reflection.PropertyInfo prop = attrType.GetProperty(name);
					if (prop == null)
						throw new NullReferenceException(String.Format("Cannot find property {0} in type {1}.", name, attrType.FullName));

					prop.SetValue(customAttr, nameValuePair.Argument.Value, null);
				}

				// load custom attribute fields
				foreach (CustomAttributeNamedArgument nameValuePair in customAttrDef.Fields)
				{
					string name = nameValuePair.Name;

					System.Reflection.FieldInfo field = attrType.GetField(name);
					if (field == null)
						throw new NullReferenceException(String.Format("Cannot find field {0} in type {1}.", name, attrType.FullName));

					field.SetValue(customAttr, nameValuePair.Argument.Value);
				}

				// add custom attribute to buffer
				ArrayList customAttributeList = null;

				if (!customAttributeBuffer.TryGetValue(attrType, out customAttributeList))
				{
					customAttributeList = new ArrayList();
					customAttributeBuffer.Add(attrType, customAttributeList);
				}

				customAttributeList.Add(customAttr);
			}

			Dictionary<Type, Array> customAttributes = new Dictionary<Type, Array>(customAttributeBuffer.Count);

			foreach (KeyValuePair<Type, ArrayList> item in customAttributeBuffer)
			{
				// Each list is non-empty and holds instances of the key type, so the first
				// element's type gives a typed array such as PluginAttribute[] that consumers can
				// cast directly.
				customAttributes[item.Key] = item.Value.ToArray(item.Value[0].GetType());
			}
			
			return customAttributes;
		}

		/// <summary>
		/// Returns the assembly's public key only when it has one and its signature verifies; an
		/// unsigned file or one that fails verification gives null.
		/// </summary>
		private byte[] GetPublicKey(AssemblyDefinition assemblyDef, string fileName)
		{
			bool isStrongNamed = false;
			bool wasVerified = false;

			if (assemblyDef.Name.HasPublicKey)
			{
				isStrongNamed = StrongNameSignatureVerificationEx(fileName, true, ref wasVerified);
			}

			return isStrongNamed ? assemblyDef.Name.PublicKey : null;
		}
	}
}
