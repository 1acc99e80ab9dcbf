/*
 * Default descriptor factory: a type becomes a plugin only when it carries an attribute class
 * named PluginAttribute, from any namespace, whose string Name property is set. The first such
 * non-null name is used, and all of the type's attributes travel with the descriptor. Otherwise
 * null is returned and the type is skipped.
 */
using System.Collections;

namespace Tekla.Technology.Scripting.Plugins
{
	public interface IPluginDescriptorFactory
	{
		PluginDescriptor CreatePluginDescriptor(string typeName, string baseTypeName, byte[] publicKey, IDictionary customAttributes);
	}

	public class PluginDescriptorFactory : IPluginDescriptorFactory
	{
		public PluginDescriptor CreatePluginDescriptor(string typeName, string baseTypeName, byte[] publicKey, IDictionary customAttributes)
		{
			foreach (DictionaryEntry entry in customAttributes)
			{
				System.Type attributeType = (System.Type)entry.Key;

				if (attributeType.Name != "PluginAttribute")
					continue;

				System.Reflection.PropertyInfo nameProperty = attributeType.GetProperty("Name", typeof(string));
				if (nameProperty == null)
					continue;

				// The cast works because the loader builds arrays typed by the attribute class,
				// and array covariance lets them be read as Attribute[].
				System.Attribute[] pluginAttributes = (System.Attribute[])entry.Value;

				for (int i = 0; i < pluginAttributes.Length; i++)
				{
					System.Attribute pluginAttribute = pluginAttributes[i];

					string name = nameProperty.GetValue(pluginAttribute, null) as string;

					if (name == null)
						continue;

					return new PluginDescriptor(name, typeName, baseTypeName, publicKey, customAttributes);
				}
			}
			return null;
		}
	}
}
