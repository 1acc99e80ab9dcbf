/*
 * Builds plugin descriptors from an assembly file's metadata without loading the assembly. The
 * strong-name check runs first, so the public key is passed on only for a verified file. Each
 * public class whose base type is not System.Object has its custom attributes rebuilt as live
 * objects, using types the PluginManager resolves. The attributes are grouped into typed arrays
 * and handed to a factory chosen by base type name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Tekla.Technology.Scripting.Plugins
{
	/// <summary>
	/// Reads plugin descriptors from the metadata of an assembly file without loading the assembly.
	/// </summary>
	public class PluginMetadataLoader
	{
		[DllImport("mscoree.dll", EntryPoint = "StrongNameSignatureVerificationEx", CharSet = CharSet.Unicode)]
		private static extern bool StrongNameSignatureVerificationEx(string wszFilePath, bool fForceVerification, ref bool pfWasVerified);

		/// <summary>
		/// Creates a descriptor for every public class of the given file that derives from something other than object.
		/// </summary>
		public static PluginDescriptor[] ManagedPluginDescriptorLoader(PluginManager pm, string fileName)
		{
			List<PluginDescriptor> descriptors = new List<PluginDescriptor>();
			bool wasVerified = false;
			// With forced verification, the call returns true only when the signature checks out,
			// so an unsigned file leaves isSigned false and publicKey null.
			bool isSigned = StrongNameSignatureVerificationEx(fileName, true, ref wasVerified);

			try
			{
				PERWAPI.PEFile peFile = PERWAPI.PEFile.ReadPublicClasses(fileName);
				byte[] publicKey = isSigned ? peFile.GetThisAssembly().Key() : null;

				foreach (PERWAPI.ClassDef classDef in peFile.GetClasses())
				{
					// Classes with no base type recorded in metadata produce no descriptor.
					if (classDef.SuperType == null)
						continue;

					string className = string.Format("{0}.{1}", classDef.NameSpace(), classDef.Name());
					string superTypeName = string.Format("{0}.{1}", classDef.SuperType.NameSpace(), classDef.SuperType.Name());
					// Names are built as namespace.name, so a class deriving directly from object
					// yields "System.Object" here and is skipped.
					if (superTypeName == typeof(object).FullName)
						continue;

					Dictionary<Type, ArrayList> attributesByType = new Dictionary<Type, ArrayList>();
					foreach (PERWAPI.CustomAttribute customAttribute in classDef.GetCustomAttributes())
					{
						string attributeName = GetCustomAttributeName(customAttribute);
						// Conversion happens before the type lookup, so an unsupported constant
						// throws into the outer catch even when the attribute type would be
						// ignored.
						PERWAPI.Constant[] args = customAttribute.Args;
						object[] argValues = new object[args.Length];
						for (int i = 0; i < args.Length; i++)
							argValues[i] = GetConstantValue(args[i]);

						// Only attribute types the PluginManager resolves by name are rebuilt; any
						// other attribute is dropped.
						Type attributeType = pm.GetCustomAttributeType(attributeName);
						if (attributeType == null)
							continue;

						// CreateInstance looks up the exact name in the assembly that defines the
						// resolved type and picks the constructor that fits argValues. If no
						// constructor matches, it throws and the scan ends at this class.
						object attribute = attributeType.Assembly.CreateInstance(attributeName, false, BindingFlags.Default, null, argValues, null, null);

						string[] names = customAttribute.GetNames();
						PERWAPI.Constant[] namedArgs = customAttribute.GetNamedArgs();
						// Named arguments are set as properties, or as fields where the type has no
						// such property, pairing names[i] with namedArgs[i] by position.
						if (names != null)
						{
							for (int i = 0; i < names.Length; i++)
							{
								PropertyInfo property = attributeType.GetProperty(names[i]);
								if (property != null)
									property.SetValue(attribute, GetConstantValue(namedArgs[i]), null);
								else
									attributeType.GetField(names[i]).SetValue(attribute, GetConstantValue(namedArgs[i]));
							}
						}

						ArrayList attributes;
						// A list is created only when its first attribute is added, so every list
						// holds at least one element.
						if (!attributesByType.TryGetValue(attributeType, out attributes))
						{
							attributes = new ArrayList(1);
							attributesByType.Add(attributeType, attributes);
						}
						attributes.Add(attribute);
					}

					Dictionary<Type, Array> attributeArrays = new Dictionary<Type, Array>(attributesByType.Count);
					foreach (KeyValuePair<Type, ArrayList> pair in attributesByType)
						attributeArrays[pair.Key] = pair.Value.ToArray(pair.Value[0].GetType());

					IPluginDescriptorFactory factory = pm.GetPluginDescriptorFactory(superTypeName);
					// Base types without a registered factory fall back to the default factory.
					if (factory == null)
						factory = new PluginDescriptorFactory();

					PluginDescriptor descriptor = factory.CreatePluginDescriptor(className, superTypeName, publicKey, attributeArrays);
					// A factory may decline a class by returning null.
					if (descriptor != null)
						descriptors.Add(descriptor);
				}
			}
			catch (Exception)
			{
				// A file that cannot be read yields the descriptors found so far.
			}

			// Runs on both the success and the failure path.
			GC.Collect();
			return descriptors.ToArray();
		}

		private static string GetCustomAttributeName(PERWAPI.CustomAttribute customAttribute)
		{
			PERWAPI.Method constructor = customAttribute.GetCAType();
			return ((PERWAPI.Class)constructor.GetParent()).TypeName();
		}

		/// <summary>
		/// Maps a metadata constant to the CLR value a constructor or property receives. It
		/// recurses for arrays and for boxed or address wrappers. Type arguments come back as class
		/// names, not Type objects.
		/// </summary>
		private static object GetConstantValue(PERWAPI.Constant constant)
		{
			if (constant is PERWAPI.BoolConst)
				return ((PERWAPI.BoolConst)constant).GetBool();
			if (constant is PERWAPI.CharConst)
				return ((PERWAPI.CharConst)constant).GetChar();
			if (constant is PERWAPI.NullRefConst)
				return null;
			if (constant is PERWAPI.ArrayConst)
			{
				PERWAPI.Constant[] elements = ((PERWAPI.ArrayConst)constant).GetArray();
				object[] values = new object[elements.Length];
				for (int i = 0; i < elements.Length; i++)
					values[i] = GetConstantValue(elements[i]);
				return values;
			}
			if (constant is PERWAPI.ClassTypeConst)
				return ((PERWAPI.ClassTypeConst)constant).GetClassName();
			if (constant is PERWAPI.BoxedSimpleConst)
				return GetConstantValue(((PERWAPI.BoxedSimpleConst)constant).GetConst());
			if (constant is PERWAPI.ByteArrConst)
				return ((PERWAPI.ByteArrConst)constant).GetArray();
			if (constant is PERWAPI.StringConst)
				return ((PERWAPI.StringConst)constant).GetString();
			if (constant is PERWAPI.IntConst)
			{
				PERWAPI.IntConst intConst = (PERWAPI.IntConst)constant;
				// The value is narrowed to its declared width, so an I2 constant holding 300
				// returns the short 300 and can match a short parameter.
				switch (intConst.GetIntType())
				{
					case PERWAPI.ElementType.I1:
						return (sbyte)intConst.GetInt();
					case PERWAPI.ElementType.I2:
						return (short)intConst.GetInt();
					case PERWAPI.ElementType.I4:
						return intConst.GetInt();
					case PERWAPI.ElementType.I8:
						return intConst.GetLong();
					default:
						throw new Exception("IntConst has invalid element type");
				}
			}
			if (constant is PERWAPI.UIntConst)
			{
				PERWAPI.UIntConst uintConst = (PERWAPI.UIntConst)constant;
				// Unsigned constants are narrowed the same way, with U1 becoming byte and U2
				// becoming ushort.
				switch (uintConst.GetUIntType())
				{
					case PERWAPI.ElementType.U1:
						return (byte)uintConst.GetUInt();
					case PERWAPI.ElementType.U2:
						return (ushort)uintConst.GetUInt();
					case PERWAPI.ElementType.U4:
						return uintConst.GetUInt();
					case PERWAPI.ElementType.U8:
						return uintConst.GetULong();
					default:
						throw new Exception("UIntConst has invalid element type");
				}
			}
			if (constant is PERWAPI.FloatConst)
				return ((PERWAPI.FloatConst)constant).GetFloat();
			if (constant is PERWAPI.DoubleConst)
				return ((PERWAPI.DoubleConst)constant).GetDouble();
			if (constant is PERWAPI.AddressConstant)
				return GetConstantValue(((PERWAPI.AddressConstant)constant).GetConst());

			// Any other constant kind throws, and the caller's catch turns that into an early end
			// of the scan.
			throw new ArgumentException("Unknown PERWAPI.Constant type");
		}

		public PluginMetadataLoader()
		{
		}
	}
}
