/*
 * Contract for health reports: advanced status, disk space, stats for a given time, and a
 * heartbeat string.
 */
using MeldaRix.StorageCenter.BusinessLogic.Models.HealthModels;
using System;

namespace MeldaRix.StorageCenter.BusinessLogic.Services.HealthService;

public interface IHealthService
{
    AdvancedStatusHealth GetAdvancedStatusHealth();
    SpaceHealth GetDiskSpaceHealth();
    HealthStats GetHealthStats(DateTime dateTime);
    string GetHeartbeatStatus();
}
