/*
 * Checks that a scanned plugin reports its strong-name public key and token only while its
 * signature holds, and that a plugin with no public key is scanned without running sn. Each test
 * scans a temporary folder with both PluginAttribute types registered.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using StrongNamedPlugin;
using Xunit;

namespace Tekla.Technology.Scripting.Plugins.Tests
{
	public class StrongNameTests
	{
		private static PluginDescriptor ScanForPlugin(PluginFolder folder, string name)
		{
			PluginManager pluginManager = new PluginManager(folder.Path);
			pluginManager.RegisterCustomAttributeType(typeof(StrongNamedPlugin.PluginAttribute));
			pluginManager.RegisterCustomAttributeType(typeof(PluginAttribute));
			pluginManager.ScanPlugins();
			return pluginManager.GetPlugin(name);
		}

		[Fact]
		public void StrongNamedPluginGivesItsPublicKeyAndToken()
		{
			using (PluginFolder folder = new PluginFolder())
			{
				folder.Add("", typeof(StrongPlugin).Assembly.Location);

				PluginDescriptor strong = ScanForPlugin(folder, "Strong");
				AssemblyName assemblyName = typeof(StrongPlugin).Assembly.GetName();
				Assert.Equal(assemblyName.GetPublicKey(), strong.PublicKey);
				Assert.Equal(assemblyName.GetPublicKeyToken(), strong.PublicKeyToken);
			}
		}

		[Fact]
		public void StrongNamedPluginWhoseSignatureFailsGivesNoPublicKey()
		{
			using (PluginFolder folder = new PluginFolder())
			{
				string location = folder.Add("", typeof(StrongPlugin).Assembly.Location);
				byte[] image = File.ReadAllBytes(location);
				Encoding latin1 = Encoding.GetEncoding("iso-8859-1");
				// Mapping each byte to one Latin-1 char makes the char index equal the byte
				// offset, so searching for Greeting's UTF-16 bytes finds the constant inside the
				// image.
				int offset = latin1.GetString(image).IndexOf(latin1.GetString(Encoding.Unicode.GetBytes(StrongPlugin.Greeting)), StringComparison.Ordinal);
				// Flipping the low bit changes signed content, so the signature no longer matches.
				image[offset] ^= 1;
				File.WriteAllBytes(location, image);

				PluginDescriptor strong = ScanForPlugin(folder, "Strong");
				Assert.Null(strong.PublicKey);
				Assert.Null(strong.PublicKeyToken);
			}
		}

		[Fact]
		public void PluginWithoutPublicKeyGivesNoKeyWithoutTheCheck()
		{
			string path = Environment.GetEnvironmentVariable("PATH");
			using (PluginFolder folder = new PluginFolder())
			{
				// an sn that tells when it is called
				string sn = Path.Combine(folder.Path, "sn");
				File.WriteAllText(sn, "#!/bin/sh\necho called > \"$0.called\"\n");
				// chmod makes the script executable, so a PATH lookup can run it.
				Process.Start("chmod", "+x " + sn).WaitForExit();
				folder.Add("plugins", typeof(PluginAttribute).Assembly.Location);

				// PATH holds only this folder, so any sn the scan starts resolves to the script;
				// the finally block restores PATH for the other tests.
				Environment.SetEnvironmentVariable("PATH", folder.Path);
				try
				{
					Assert.Null(ScanForPlugin(folder, "Alpha").PublicKey);
				}
				finally
				{
					Environment.SetEnvironmentVariable("PATH", path);
				}
				// No marker file means sn was never run.
				Assert.False(File.Exists(sn + ".called"));
			}
		}
	}
}
