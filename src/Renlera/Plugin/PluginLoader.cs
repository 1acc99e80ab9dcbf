/*
 * Empty public class with only a parameterless constructor and no state.
 */
namespace Renlera.Plugin
{
	public class PluginLoader
	{
		public PluginLoader()
		{
		}
	}
}
