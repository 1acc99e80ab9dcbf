using System;

namespace StrongNamedPlugin
{
	[AttributeUsage(AttributeTargets.Class)]
	public class PluginAttribute : Attribute
	{
		private string _name = null;

		public PluginAttribute(string name)
		{
			_name = name;
		}

		public string Name
		{
			get { return _name; }
		}
	}

	[Plugin("Strong")]
	public class StrongPlugin : MarshalByRefObject
	{
		// the tests change a byte of this text to break the signature
		public const string Greeting = "Hello from a strong-named plugin";
	}
}
