namespace Melrizo.Services;

/// <summary>
/// Stages of AppSettings.HintsIntroStage. MainViewModel moves stage 0 (first start) to 1, and at
/// the second start turns the hints off and moves on to 2; from Measured on, nothing changes them.
/// </summary>
public static class HintsIntroStep
{
    /// <summary>The person chose whether hints show (the setup wizard), so their choice stands.</summary>
    public const int Measured = 2;
}
