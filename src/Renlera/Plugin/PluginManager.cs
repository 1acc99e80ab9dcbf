/*
 * Holds one process-wide plugin manager that records whether it runs as server or client, the two
 * four-character customs codes, and whether all sockets were preloaded. A caller runs one of the
 * Init overloads first; each sets the mode, checks the codes and, when preloading, asks the shared
 * PluginSocketFactory to load every socket. The static GetSocket then reads that state: when all
 * sockets are loaded it looks the socket up, and on a client that skipped preloading it loads only
 * the named socket on demand. Dynamic plugin lists come from the factory's PluginFactory.
 */
using System;
using System.Collections;

namespace Renlera.Plugin
{
	using Renlera.MessageLogger;
	using LogLevel = Renlera.MessageLogger.LogLevel;

    using Renlera.Entity.pluginItem;
    using Renlera.Entity.clientItem;

    public class PluginManager
	{		
		#region Private Properties
		private PluginSocketFactory	pluginSockets	= new PluginSocketFactory();
        //每个进程可能会有自己的插件逻辑，因此下列属性不想开放外面的赋值功能
		private PluginTypes			pluginType		= PluginTypes.Server;
		private PluginEntity		pluginEntity	= null;	
		private string				serverCustomsCode = string.Empty;
		private string				clientCustomsCode = string.Empty;
		private bool				loadAll			= false;
		#endregion

		/// <summary>
		/// Created once when the type initializes, and the protected constructor stops outside code
		/// from making others, so every static call shares this state.
		/// </summary>
		private static readonly PluginManager pluginManager = new PluginManager();
		protected PluginManager(){}
		
		public static PluginManager Instance
		{
			get{ return pluginManager;} //单态模式类的实例化方法重命名
		}

		internal PluginTypes PluginType
		{
			get{ return pluginType; }
		}

		public PluginEntity PluginEntity
		{
			set{ pluginEntity = value;}
			get{ return pluginEntity;}
		}

		public string ServerCustomsCode
		{
			get{ return serverCustomsCode; }
		}

		public string ClientCustomsCode
		{
			get{ return clientCustomsCode; }
		}

		public bool LoadAll
		{
			get{ return loadAll;}
		}

		/// <summary>
		/// Server mode is set before the code check, so a rejected code still leaves pluginType as
		/// Server while the stored codes keep their earlier values.
		/// </summary>
		public bool Init(string ServerCustomsCode, out string ErrMsg)
		{
			ErrMsg		= string.Empty;
			pluginType	= PluginTypes.Server;

			if(ServerCustomsCode == null || ServerCustomsCode.Length != 4)
			{
				ErrMsg = "服务器海关编码不正确";
				return false;
			}
			serverCustomsCode = ServerCustomsCode;
			clientCustomsCode = string.Empty;
			loadAll			  = true;	//服务器，则装载全部
			
			try
			{
				pluginSockets.LoadSocket();			
			}
			catch(Exception ex)
			{
				ErrMsg = "服务器Plugin系统加载异常:" + ex.Message;
				return false;
			}

			return true;
		}


		/// <summary>
		/// A bad client code returns false after serverCustomsCode is already stored, and with
		/// LoadAllFlag false no socket is loaded here.
		/// </summary>
		public bool Init(string ServerCustomsCode, string ClientCustomsCode, bool LoadAllFlag, out string ErrMsg)
		{
			ErrMsg		= string.Empty;
			pluginType	= PluginTypes.Client;

			if(ServerCustomsCode == null || ServerCustomsCode.Length != 4)
			{
				ErrMsg = "服务器海关编码不正确";
				return false;
			}
			serverCustomsCode = ServerCustomsCode;

			if(ClientCustomsCode == null || ClientCustomsCode.Length != 4)
			{
				ErrMsg = "IC卡所属海关编码不正确";
				return false;
			}
			clientCustomsCode  = ClientCustomsCode;
			loadAll			   = LoadAllFlag;	//客户，可以装载，可以不装载
			
			try
			{
				if(LoadAllFlag)
				{
					pluginSockets.LoadSocket();
				}							
			}
			catch(Exception ex)
			{
				ErrMsg = "客户端Plugin系统加载异常:" + ex.Message;
				return false;
			}

			return true;
		}

		//此方法可以获得Socket插座的引用,以静态的方式调用
		public static PluginSocket GetSocket(string SubSysName)
		{
			if(SubSysName == null || SubSysName == string.Empty) return null;

			if(pluginManager.pluginType == PluginTypes.Server)
			{
				return pluginManager.pluginSockets.GetSocket(SubSysName);
			}
			
			if(pluginManager.pluginType == PluginTypes.Client && pluginManager.loadAll)
			{
				return pluginManager.pluginSockets.GetSocket(SubSysName);
			}

			if(pluginManager.pluginType == PluginTypes.Client && !pluginManager.loadAll)
			{
				return pluginManager.pluginSockets.LoadSocket(SubSysName); //不预先装载全部插座，则装载指定的Socket
			}

			return null;
		}		

		//获得动态插件的列表
		internal ArrayList GetDynamicPlugin(PluginSocket Socket, string PluginPoints, string CustomsCode)
		{
			return pluginSockets.PluginFactory.GetDynamicPlugin(Socket, PluginPoints, CustomsCode);
		}
	}
}
