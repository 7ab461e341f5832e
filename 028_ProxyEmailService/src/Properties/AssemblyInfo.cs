// log4net reads its settings from the <log4net> section of the service's app.config.
[assembly: log4net.Config.XmlConfigurator(Watch = true)]
