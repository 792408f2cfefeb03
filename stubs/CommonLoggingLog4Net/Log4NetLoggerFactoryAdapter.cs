// 替身: Common.Logging.Log4Net 适配器 (Common.Logging.Log4Net1213 等包的 Log4NetLoggerFactoryAdapter; 没有可用的包).
// 把 Common.Logging 的日志交给 log4net, 消息对象原样传递 (Talsanix.Web.Core.Log.MyLayout 按 %property{名称} 读取其属性).
// 配置: <factoryAdapter type="Common.Logging.Log4Net.Log4NetLoggerFactoryAdapter, Talsanix.Web.Core">
//         <arg key="configType" value="INLINE | FILE | FILE-WATCH | EXTERNAL" /> <arg key="configFile" value="~/log4net.config" />
using System;
using System.IO;
using Common.Logging;
using Common.Logging.Factory;
using NameValueCollection = Common.Logging.Configuration.NameValueCollection;

namespace Common.Logging.Log4Net
{
    public class Log4NetLoggerFactoryAdapter : AbstractCachingLoggerFactoryAdapter
    {
        public Log4NetLoggerFactoryAdapter(NameValueCollection properties) : base(true)
        {
            var configType = (properties?["configType"] ?? "INLINE").ToUpperInvariant();
            var configFile = properties?["configFile"] ?? "";
            if (configFile.StartsWith("~/"))
                configFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configFile.Substring(2));
            switch (configType)
            {
                case "INLINE":
                    log4net.Config.XmlConfigurator.Configure();
                    break;
                case "FILE":
                    log4net.Config.XmlConfigurator.Configure(new FileInfo(configFile));
                    break;
                case "FILE-WATCH":
                    log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(configFile));
                    break;
                case "EXTERNAL":
                    break;
                default:
                    throw new ConfigurationException("configType 只能是 INLINE、FILE、FILE-WATCH 或 EXTERNAL: " + configType);
            }
        }

        protected override ILog CreateLogger(string name)
        {
            return new Log4NetLogger(log4net.LogManager.GetLogger(typeof(Log4NetLoggerFactoryAdapter).Assembly, name));
        }

        private class Log4NetLogger : AbstractLogger
        {
            private static readonly Type declaringType = typeof(Log4NetLogger);
            private readonly log4net.Core.ILogger logger;

            public Log4NetLogger(log4net.ILog log)
            {
                logger = log.Logger;
            }

            private static log4net.Core.Level Map(LogLevel level)
            {
                switch (level)
                {
                    case LogLevel.All:
                    case LogLevel.Trace: return log4net.Core.Level.Trace;
                    case LogLevel.Debug: return log4net.Core.Level.Debug;
                    case LogLevel.Info: return log4net.Core.Level.Info;
                    case LogLevel.Warn: return log4net.Core.Level.Warn;
                    case LogLevel.Error: return log4net.Core.Level.Error;
                    case LogLevel.Fatal: return log4net.Core.Level.Fatal;
                    default: return log4net.Core.Level.Off;
                }
            }

            protected override void WriteInternal(LogLevel level, object message, Exception exception)
            {
                logger.Log(declaringType, Map(level), message, exception);
            }

            public override bool IsTraceEnabled { get { return logger.IsEnabledFor(log4net.Core.Level.Trace); } }
            public override bool IsDebugEnabled { get { return logger.IsEnabledFor(log4net.Core.Level.Debug); } }
            public override bool IsInfoEnabled { get { return logger.IsEnabledFor(log4net.Core.Level.Info); } }
            public override bool IsWarnEnabled { get { return logger.IsEnabledFor(log4net.Core.Level.Warn); } }
            public override bool IsErrorEnabled { get { return logger.IsEnabledFor(log4net.Core.Level.Error); } }
            public override bool IsFatalEnabled { get { return logger.IsEnabledFor(log4net.Core.Level.Fatal); } }
        }
    }
}
