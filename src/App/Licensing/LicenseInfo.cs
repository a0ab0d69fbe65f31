namespace App.Licensing;

/// <summary>A license's seats as the server reports them (GetActivationsAsync).</summary>
public record LicenseInfo(string Status, int Max, int Used, List<ActivatedMachine> Machines);

/// <summary>A computer that holds a seat of the license.</summary>
public record ActivatedMachine(string MachineId, string? MachineName, DateTimeOffset ActivatedAt, DateTimeOffset LastSeenAt);
