/*
 * Maintenance mode as MaintenanceSettingsStore reads and saves it; UpdatedBy and UpdatedAt are set
 * on save only.
 */
using System;

namespace RenraTia.Platform.Maintenance;

public class MaintenanceState
{
    public bool Enabled { get; set; }

    public string Message { get; set; }

    public string ExpectedEnd { get; set; }

    public string AllowedIps { get; set; }

    public string UpdatedBy { get; set; }

    public DateTime? UpdatedAt { get; set; }
}
