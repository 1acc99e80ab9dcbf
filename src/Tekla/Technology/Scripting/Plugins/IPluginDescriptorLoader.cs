/*
 * Contracts that let PluginManager swap the metadata reader that turns each DLL into descriptors.
 */
using System;

namespace Tekla.Technology.Scripting.Plugins
{
	internal interface IPluginDescriptorLoaderFactory
	{
		IPluginDescriptorLoader GetPluginDescriptorLoader(PluginManager pluginManager);
	}
	

	internal interface IPluginDescriptorLoader : IDisposable
	{
		PluginDescriptor[] LoadPluginDescriptors(string fileName);
	}
}
