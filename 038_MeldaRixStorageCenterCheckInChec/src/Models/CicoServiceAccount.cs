/*
 * Holds a domain, user name and password as plain settable strings, with no checks of its own.
 */
using System.ComponentModel.DataAnnotations;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.Models;

public class CicoServiceAccount
{
    public string Domain { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
}
