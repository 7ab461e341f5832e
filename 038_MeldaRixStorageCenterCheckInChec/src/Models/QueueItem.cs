/*
 * Pairs a folder path and work item id, both required and fixed once the item is created, with a
 * processed flag that starts false and a retry count.
 */
using System.ComponentModel.DataAnnotations;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.Models;

public class QueueItem
{
    public required string FolderPath { get; init; }
    public required string WorkItemId { get; init; }
    public bool Processed { get; set; } = false;
    public int Retries { get; set; }
}
