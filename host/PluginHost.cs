/*
 * The host program of the Process invoker. Arguments: the parent's process id, the IPC port name,
 * the base path, the domain policy (BinaryFormatter bytes in base64, or empty) and the private paths.
 * It loads plugin assemblies in an AppDomain of its own, serves that over the IPC channel, writes one
 * line once it does, and ends when the parent process ends.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Policy;

namespace Tekla.Technology.Scripting.Plugins
{
	internal class PluginHost : Invoker
	{
		private Invoker _domainInvoker = null;

		public override string LoadFrom(string assemblyFile)
		{
			return _domainInvoker.LoadFrom(assemblyFile);
		}

		private static void Main(string[] args)
		{
			Process parent = Process.GetProcessById(Int32.Parse(args[0]));

			PolicyLevel domainPolicy = null;
			if (args[3].Length > 0)
				domainPolicy = (PolicyLevel)new BinaryFormatter().Deserialize(new MemoryStream(Convert.FromBase64String(args[3])));

			string[] privatePaths = new string[args.Length - 4];
			Array.Copy(args, 4, privatePaths, 0, privatePaths.Length);

			PluginHost host = new PluginHost();
			host._domainInvoker = Invoker.CreateInvoker(InvokerType.AppDomain, null, args[2], domainPolicy, privatePaths);

			ChannelServices.RegisterChannel(new IpcServerChannel(args[1]), false);
			RemotingServices.Marshal(host, "Invoker", typeof(Invoker));
			Console.WriteLine("ready");

			while (!parent.HasExited)
				Thread.Sleep(500);
			Environment.Exit(0);
		}
	}
}
