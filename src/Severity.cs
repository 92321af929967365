namespace BrabeDor;

// How serious a finding is, from most to least.
public enum Severity
{
    /// <summary>
    /// Lower numbers mean more serious findings, so ascending order puts High first. Renumbering
    /// changes any such ordering.
    /// </summary>
    High = 0,
    Medium = 1,
    Low = 2,
    Info = 3,
    Pass = 4,
}
