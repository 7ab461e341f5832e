// Points log4net at the site's log4net.config (beside Web.config); nothing else in the site configures it.
[assembly: log4net.Config.XmlConfigurator(ConfigFile = "log4net.config", Watch = true)]
