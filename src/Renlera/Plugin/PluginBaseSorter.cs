/*
 * Orders plugin info objects by ascending PriorityLevel for IComparer-based sorting; null
 * arguments or ones that are not PluginBaseInfo compare as equal.
 */
using System.Collections;

namespace Renlera.Plugin
{
	class PluginBaseSorter : IComparer
	{
		public PluginBaseSorter()
		{
		}

		#region IComparer 成员		
		int IComparer.Compare(object First, object Second)
		{
			PluginBaseInfo obj1 = First as PluginBaseInfo;
			PluginBaseInfo obj2 = Second as PluginBaseInfo;

			if(obj1 == null || obj2 == null) return 0;
			if(obj1.PriorityLevel < obj2.PriorityLevel) return -1;
			if(obj1.PriorityLevel > obj2.PriorityLevel) return 1;

			return 0;
		}

		#endregion
	}
}
