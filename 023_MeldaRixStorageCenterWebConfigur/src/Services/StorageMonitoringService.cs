/*
 * Builds the monitoring page model by running pre-flight checks against the StorageZones
 * Controller's components. The DLP, antivirus and file preview checks run only when their feature
 * is enabled. Each enabled check registers its names in ConfigTypes and stores its result on the
 * view model. A later pass turns those names into monitored entries. Proxy email statistics and
 * queue statistics are added last, and the number of queue items shown is capped by configuration.
 */
using MeldaRix.Libraries.Enums;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services;
using MeldaRix.StorageCenter.Web.Configuration.Models;
using MeldaRix.StorageCenter.Web.Configuration.Utils;
using MeldaRix.StorageCenter.Web.Configuration.ViewModels;

namespace MeldaRix.StorageCenter.Web.Configuration.Services
{
	public class StorageMonitoringService: IStorageMonitoringService
	{
		private readonly IOnPremiseWrapper _onPremiseWrapper;
		private readonly IPreFlightCheckService _preFlightCheckService;
		private readonly ProductOptionsReaderContainer _productOptions;

		public StorageMonitoringService(IOnPremiseWrapper onPremiseWrapper, IPreFlightCheckService preFlightCheckService, ProductOptionsReaderContainer productOptions)
		{
			_onPremiseWrapper = onPremiseWrapper;
			_preFlightCheckService = preFlightCheckService;
			_productOptions = productOptions;
		}

		/// <summary>
		/// Read from the product options container on every access, so the cap passed to
		/// GetQueueStats follows the current configuration.
		/// </summary>
		private int MaxQueueDisplaySize => _productOptions.ConfigurationServiceOptions.MaxQueueDisplaySize;

		public MonitoringViewModel GetViewModel()
		{
			MonitoringViewModel viewModel = new MonitoringViewModel();
			viewModel.SetBasicViewModelProperties(
				"Monitoring",
				"StorageZones Controller Status",
				"This Page provides a detailed status of the various StorageZones Controller components configuration and their status."
			);

			SetDLPService(viewModel);
			SetAVService(viewModel);
			SetFilePreviewService(viewModel);
			// Must follow the three Set calls, because it iterates the ConfigTypes they added and
			// reads the DLP, AV and preview entries they stored.
			SetOtherServices(viewModel);
			viewModel.ProxyEmailStats = _preFlightCheckService.GetProxyEmailServiceStats();
			viewModel.QueueStats = _preFlightCheckService.GetQueueStats(this.MaxQueueDisplaySize);
			return viewModel;
		}

		private void SetOtherServices(MonitoringViewModel viewModel)
		{
			// With DLP and antivirus enabled, the names added above are DLPStatus, DLPService,
			// AVStatus and AVService, so four entries are appended in that order.
			foreach (var configType in viewModel.ConfigTypes)
			{
				var newService = new ConfigServiceToMonitor()
				{
					Name = _preFlightCheckService.GetConfigName(configType)
				};
				var meldaRixUrl = this._productOptions.StorageCenter.MeldaRixUrl;
				// Null-conditional reads pass null for a skipped DLP or AV check and false for a
				// skipped preview check, so the status lookup still receives a value for features
				// that are disabled.
				newService.StatusCode = _preFlightCheckService.GetConfigStatus(
					configType,
					meldaRixUrl,
					null,
					viewModel.DLPService?.StatusCode,
					viewModel.AVService?.StatusCode,
					viewModel.FilePreviewService?.IsAvailable ?? false
				);
				// Here the preview argument is its status code, whereas the status lookup above
				// received its availability flag instead.
				newService.Description = _preFlightCheckService.GetDetailedInformation(
					configType,
					meldaRixUrl,
					null,
					viewModel.DLPService?.Description,
					viewModel.AVService?.Description,
					viewModel.FilePreviewService?.StatusCode
				);
				viewModel.ServicesToMonitor.Add(newService);
			}
		}

		private void SetFilePreviewService(MonitoringViewModel viewModel)
		{
			if (this._productOptions.WopiServer.IsPreviewEnabled)
			{
				viewModel.ConfigTypes.Add("OWAServerStatus");
				// A missing Office Online Server URI becomes a null string passed to the discovery
				// test, rather than causing a null dereference here.
				var owaUri = this._productOptions.WopiServer.OfficeOnlineServerUri?.ToString();
				var owaResult = this._preFlightCheckService.OWATestByLoadingHostingDiscovery(owaUri);
				viewModel.FilePreviewService = new ConfigServiceToMonitor()
				{
					Name = "OWAServerStatus",
					StatusCode = owaResult.OWAStatusCode,
					Description = owaResult.OWAStatusDescription,
					IsAvailable = owaResult.Success
				};
			}
		}

		private void SetAVService(MonitoringViewModel viewModel)
		{
			if (this._productOptions.AntivirusScanTask.IsEnabled)
			{
				viewModel.ConfigTypes.Add("AVStatus");
				viewModel.ConfigTypes.Add("AVService");
				// The ICAP test returns a pair, where Item1 becomes the status code and Item2 the
				// description.
				var service = _preFlightCheckService.IcapServerStatusTest(IcapFeatureType.Av);
				viewModel.AVService = new ConfigServiceToMonitor()
				{
					Name = "AVService",
					StatusCode = service.Item1,
					Description = service.Item2,
				};
			}
		}

		private void SetDLPService(MonitoringViewModel viewModel)
		{
			// Unlike the other features, DLP enablement is asked of the on-premise wrapper for the
			// control panel server type rather than read from product options.
			if (this._onPremiseWrapper.IsDLPEnabled(global::MeldaRix.Libraries.StorageCenter.ConfigServiceHelpers.ConfigServerType.StorageCenterControlPanel))
			{
				viewModel.ConfigTypes.Add("DLPStatus");
				viewModel.ConfigTypes.Add("DLPService");
				var service = _preFlightCheckService.IcapServerStatusTest(IcapFeatureType.Dlp);
				viewModel.DLPService = new ConfigServiceToMonitor()
				{
					Name = "DLPService",
					StatusCode = service.Item1,
					Description = service.Item2,
				};
			}
		}
	}
}
