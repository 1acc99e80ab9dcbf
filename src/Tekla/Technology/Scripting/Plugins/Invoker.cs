using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Policy;

namespace Tekla.Technology.Scripting.Plugins
{
	public enum InvokerType
	{
		AppDomain,
		Process
	}

	public enum InvokerChannelType
	{
		NamedPipes
	}

	/// <summary>
	/// Loads plugin assemblies away from the caller: in another AppDomain, or in another process that runs
	/// PluginHost.exe from this library's folder and is reached over an IPC (named pipes) channel.
	/// </summary>
	public class Invoker : MarshalByRefObject
	{
		private static bool _ipcClientRegistered = false;

		public static Invoker CreateInvoker(InvokerType invokerType, InvokerChannelType? channelType, string basePath, PolicyLevel domainPolicy, params string[] privatePaths)
		{
			if (invokerType == InvokerType.Process)
				return CreateProcessInvoker(basePath, domainPolicy, privatePaths);

			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = basePath;
			setup.PrivateBinPath = String.Join(";", privatePaths);

			AppDomain domain = AppDomain.CreateDomain("Invoker", null, setup);
			if (domainPolicy != null)
				domain.SetAppDomainPolicy(domainPolicy);

			return (Invoker)domain.CreateInstanceFromAndUnwrap(typeof(Invoker).Assembly.Location, typeof(Invoker).FullName);
		}

		/// <summary>
		/// Starts the host process, which ends when this process ends, and connects to the invoker that it serves.
		/// </summary>
		private static Invoker CreateProcessInvoker(string basePath, PolicyLevel domainPolicy, string[] privatePaths)
		{
			string portName = "Invoker" + Guid.NewGuid().ToString("N");
			string policy = "";

			if (domainPolicy != null)
			{
				MemoryStream stream = new MemoryStream();
				new BinaryFormatter().Serialize(stream, domainPolicy);
				policy = Convert.ToBase64String(stream.ToArray());
			}

			string arguments = String.Format("{0} {1} \"{2}\" \"{3}\"", Process.GetCurrentProcess().Id, portName, basePath, policy);
			foreach (string privatePath in privatePaths)
				arguments += String.Format(" \"{0}\"", privatePath);

			string libraryPath = new Uri(typeof(Invoker).Assembly.CodeBase).LocalPath;
			ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(libraryPath), "PluginHost.exe"), arguments);
			startInfo.UseShellExecute = false;
			startInfo.RedirectStandardOutput = true;

			// the host writes one line once it serves the invoker
			Process host = Process.Start(startInfo);
			if (host.StandardOutput.ReadLine() == null)
				throw new InvalidOperationException("PluginHost.exe ended before it served the invoker.");

			lock (typeof(Invoker))
			{
				if (!_ipcClientRegistered)
					ChannelServices.RegisterChannel(new IpcClientChannel(), false);
				_ipcClientRegistered = true;
			}
			return (Invoker)Activator.GetObject(typeof(Invoker), String.Format("ipc://{0}/Invoker", portName));
		}

		/// <summary>
		/// Loads the assembly file into this invoker's AppDomain.
		/// </summary>
		/// <returns>the loaded assembly's full name</returns>
		public virtual string LoadFrom(string assemblyFile)
		{
			return Assembly.LoadFrom(assemblyFile).FullName;
		}

		/// <summary>
		/// Keeps the invoker alive for as long as its AppDomain or process lives.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
