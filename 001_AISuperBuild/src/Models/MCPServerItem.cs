/*
 * Bindable configuration of one MCP server, which is reached either by a launch command or by a
 * URL, plus args and env strings. Type and URLCommand are computed from Command and Url, so the
 * setters of those two raise notifications for both derived names. Name and CommandArgs are
 * pass-through aliases for ServerName and Args. IsSelected and IsActive are plain notifying flags
 * for list state.
 */
using System;
using AISuperBuild.ViewModels;

namespace AISuperBuild.Models
{
    /// <summary>
    /// 数据模型类
    /// 表示MCP服务器的配置项。<br/>
    /// 该类包含服务器的名称、连接方式（命令行或URL）、参数和环境变量等属性
    /// </summary>
    public class MCPServerItem : BaseViewModel
    {
        /// <summary>
        /// 服务器ID，唯一标识
        /// </summary>
        public int Id { get; set; }
        
        private string _serverName = string.Empty;
        /// <summary>
        /// 服务器的唯一标识名称
        /// </summary>
        public string ServerName
        {
            get => _serverName;
            set
            {
                if (SetProperty(ref _serverName, value))
                    OnPropertyChanged(nameof(Name));
            }
        }
        
        private string _command = string.Empty;
        /// <summary>
        /// 启动服务器的命令行
        /// </summary>
        public string Command
        {
            get => _command;
            set
            {
                // Type and URLCommand have no backing fields, so they must be re-announced
                // whenever Command changes, or bound views would keep showing the old connection
                // kind.
                if (SetProperty(ref _command, value))
                {
                    OnPropertyChanged(nameof(Type));
                    OnPropertyChanged(nameof(URLCommand));
                }
            }
        }
        private string _url;
        /// <summary>
        /// 服务器的URL地址
        /// </summary>
        public string Url
        {
            get => _url;
            set
            {
                // Same re-announcement as for Command, because URLCommand reads Url whenever
                // Command is empty.
                if (SetProperty(ref _url, value))
                {
                    OnPropertyChanged(nameof(Type));
                    OnPropertyChanged(nameof(URLCommand));
                }
            }
        }
        private string _args;
        /// <summary>
        /// 启动服务器的参数列表，多个参数之间以逗号分隔
        /// </summary>
        public string Args
        {
            get => _args;
            set
            {
                if (SetProperty(ref _args, value))
                    OnPropertyChanged(nameof(CommandArgs));
            }
        }
        private string _env;
        /// <summary>
        /// 环境变量配置，用逗号分隔
        /// </summary>
        public string Env
        {
            get => _env;
            set => SetProperty(ref _env, value);
        }
        // 兼容旧属性
        public string Name { get => ServerName; set => ServerName = value; }
        /// <summary>
        /// 服务器类型：URL或Command
        /// </summary>
        public string Type => string.IsNullOrEmpty(Command) ? "URL" : "Command";
        /// <summary>
        /// 根据服务器类型返回相应的连接信息
        /// </summary>
        public string URLCommand => string.IsNullOrEmpty(Command) ? (Url ?? string.Empty) : Command;
        /// <summary>
        /// 启动服务器的参数列表，多个参数之间以逗号分隔
        /// </summary>
        public string CommandArgs { get => Args; set => Args = value; }
        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
        private bool _isActive;
        /// <summary>
        /// Whether the middleware runs this server now (GetActiveMCPServers); set by the server list page.
        /// </summary>
        public bool IsActive
        {
            get => _isActive;
            set => SetProperty(ref _isActive, value);
        }
        /// <summary>
        /// The parameterless constructor leaves Url, Args and Env null, and ServerName and Command
        /// empty.
        /// </summary>
        public MCPServerItem() { }
        public MCPServerItem(int id, string serverName, string command, string args, string url, string env)
        {
            Id = id;
            ServerName = serverName;
            // The order of assignment does not affect the final Type. For example, command "npx"
            // together with a URL still yields Type "Command", because any non-empty Command takes
            // precedence over Url.
            Command = command;
            Args = args;
            Url = url;
            Env = env;
        }
    } 
}
