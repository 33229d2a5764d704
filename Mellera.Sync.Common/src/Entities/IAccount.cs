/*
 * An account record with an id, credentials, a host and a computer name, all settable.
 */
using System;

namespace Mellera.Sync.Common.Entities
{
    public interface IAccount
    {
        Guid Id { get; set; }
        string Username { get; set; }
        string Password { get; set; }
        string Hostname { get; set; }
        string ComputerName { get; set; }
    }
}
